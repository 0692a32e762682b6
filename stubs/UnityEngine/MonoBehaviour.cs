// Stand-in for UnityEngine.MonoBehaviour (the engine can't be had here): a script component whose
// messages (Awake, OnEnable, Start, Update...) the frame loop finds by name, with coroutines and Invoke.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal bool m_onEnableCalled;
        [NonSerialized] internal long m_enabledAt;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.StartCoroutine(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            object[] args = value != null ? new object[] { value } : new object[0];
            IEnumerator routine = EngineHost.SendMessage(this, methodName, args) as IEnumerator;
            if (routine == null)
            {
                Debug.LogError(string.Format("Coroutine '{0}' couldn't be started!", methodName));
                return null;
            }
            return EngineHost.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(string methodName)
        {
            EngineHost.StopCoroutines(this, co => co.m_methodName == methodName);
        }

        public void StopCoroutine(Coroutine routine)
        {
            EngineHost.StopCoroutines(this, co => co == routine);
        }

        public void StopAllCoroutines()
        {
            EngineHost.StopCoroutines(this, co => true);
        }

        public void Invoke(string methodName, float time)
        {
            EngineHost.Invoke(this, methodName, time);
        }
    }
}
