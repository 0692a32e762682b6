/*
 * Holds the callbacks for one enum state. Each defaults to a StateEngine no-op, so every field can
 * be invoked without a null check; Enter and Exit return coroutines.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace StateMachine
{
	public class StateMapping
	{
		public System.Enum state;
		
		public Func<IEnumerator> Enter = StateEngine.DoNothingCoroutine;
		public Func<IEnumerator> Exit = StateEngine.DoNothingCoroutine;
		public Action Finally = StateEngine.DoNothing;
		public Action Update = StateEngine.DoNothing;
		public Action LateUpdate = StateEngine.DoNothing;
		public Action FixedUpdate = StateEngine.DoNothing;
		
		public StateMapping( System.Enum state )
		{
			this.state = state;
		}
	}
}
