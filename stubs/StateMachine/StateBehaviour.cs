// Stand-in for the StateMachine plug-in's StateBehaviour (the plug-in can't be had here): the states of
// an enum, each with the methods named <State>_<Phase> (Enter, Exit, Finally, Update, LateUpdate,
// FixedUpdate) that the behaviour declares, public or not; ChangeState exits the current state and
// enters the next one at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StateMachine
{
    public class StateBehaviour : MonoBehaviour
    {
        private static readonly StateMapping s_noState = new StateMapping(null);

        private readonly Dictionary<Enum, StateMapping> m_states = new Dictionary<Enum, StateMapping>();
        private StateMapping m_currentState = s_noState;
        private float m_timeEnteredState;

        internal StateMapping CurrentMapping
        {
            get { return m_currentState; }
        }

        public float TimeInState
        {
            get { return Time.time - m_timeEnteredState; }
        }

        protected void Initialize<T>() where T : struct
        {
            StateEngine engine = GetComponent<StateEngine>();
            if (engine == null)
                engine = gameObject.AddComponent<StateEngine>();
            engine.Register(this);

            foreach (Enum state in Enum.GetValues(typeof(T)))
            {
                StateMapping mapping = new StateMapping(state);
                mapping.Enter = FindCoroutine(state, "Enter") ?? mapping.Enter;
                mapping.Exit = FindCoroutine(state, "Exit") ?? mapping.Exit;
                mapping.Finally = FindAction(state, "Finally") ?? mapping.Finally;
                mapping.Update = FindAction(state, "Update") ?? mapping.Update;
                mapping.LateUpdate = FindAction(state, "LateUpdate") ?? mapping.LateUpdate;
                mapping.FixedUpdate = FindAction(state, "FixedUpdate") ?? mapping.FixedUpdate;
                m_states[state] = mapping;
            }
        }

        public void ChangeState(Enum newState, StateTransition transition = StateTransition.Safe)
        {
            StateMapping next;
            if (!m_states.TryGetValue(newState, out next))
            {
                Debug.LogError("No state " + newState + " on " + GetType().Name + ": call Initialize first.");
                return;
            }

            // The transition argument is ignored, and Exit is not awaited: Finally and the next
            // Enter run as soon as Exit first yields. The plug-in runs Exit to its end before
            // Finally and Enter.
            StateMapping previous = m_currentState;
            RunRoutine(previous.Exit());
            previous.Finally();

            m_currentState = next;
            m_timeEnteredState = Time.time;
            RunRoutine(next.Enter());
        }

        public bool IsState(Enum state)
        {
            return m_currentState.state != null && m_currentState.state.Equals(state);
        }

        //--------------------------------------------------------------------------------------------------------------
        private void RunRoutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                StartCoroutine(Continue(routine));
        }

        private static IEnumerator Continue(IEnumerator routine)
        {
            do
            {
                yield return routine.Current;
            }
            while (routine.MoveNext());
        }

        private MethodInfo FindMethod(Enum state, string phase)
        {
            string name = state + "_" + phase;
            for (Type type = GetType(); type != null && type != typeof(StateBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        // An Enter or Exit that returns void runs when called, then counts as a coroutine that is done.
        private Func<IEnumerator> FindCoroutine(Enum state, string phase)
        {
            MethodInfo method = FindMethod(state, phase);
            if (method == null)
                return null;
            if (method.ReturnType == typeof(IEnumerator))
                return (Func<IEnumerator>)method.CreateDelegate(typeof(Func<IEnumerator>), this);
            Action action = (Action)method.CreateDelegate(typeof(Action), this);
            return () =>
            {
                action();
                return StateEngine.DoNothingCoroutine();
            };
        }

        private Action FindAction(Enum state, string phase)
        {
            MethodInfo method = FindMethod(state, phase);
            return method != null ? (Action)method.CreateDelegate(typeof(Action), this) : null;
        }
    }
}
