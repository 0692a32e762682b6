// Stand-in for the StateMachine plug-in's StateEngine (the plug-in can't be had here): the component
// that runs the current state's Update, LateUpdate and FixedUpdate of each state behaviour on its object.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StateMachine
{
    public class StateEngine : MonoBehaviour
    {
        private readonly List<StateBehaviour> m_behaviours = new List<StateBehaviour>();

        public static void DoNothing()
        {
        }

        public static IEnumerator DoNothingCoroutine()
        {
            yield break;
        }

        internal void Register(StateBehaviour behaviour)
        {
            if (!m_behaviours.Contains(behaviour))
                m_behaviours.Add(behaviour);
        }

        private void FixedUpdate()
        {
            foreach (StateBehaviour behaviour in m_behaviours.ToArray())
                behaviour.CurrentMapping.FixedUpdate();
        }

        private void Update()
        {
            foreach (StateBehaviour behaviour in m_behaviours.ToArray())
                behaviour.CurrentMapping.Update();
        }

        private void LateUpdate()
        {
            foreach (StateBehaviour behaviour in m_behaviours.ToArray())
                behaviour.CurrentMapping.LateUpdate();
        }
    }
}
