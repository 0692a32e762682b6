// Stand-in for UnityEngine.Behaviour (the engine can't be had here): a component that can be enabled
// and disabled; a MonoBehaviour gets OnEnable/OnDisable when that changes while its object is active.
using System;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (m_gameObject != null)
                    EngineHost.RefreshActiveState(m_gameObject);
            }
        }
    }
}
