// Stand-in for UnityEngine.Component (the engine can't be had here): the owner object, its transform,
// and the component lookups the game calls, handed on to the GameObject.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        internal override string GetName()
        {
            return m_gameObject != null ? m_gameObject.name : string.Empty;
        }

        internal override void SetName(string value)
        {
            m_gameObject.name = value;
        }

        /// <summary>
        /// In this stub a destroyed component still hands its lookups on to its game object, where
        /// Unity throws MissingReferenceException.
        /// </summary>
        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }
    }
}
