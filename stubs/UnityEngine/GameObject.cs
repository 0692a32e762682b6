// Stand-in for UnityEngine.GameObject (the engine can't be had here): components, the transform
// hierarchy's active state, layers, and the prefab flag the host uses to keep templates out of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] private Transform m_transform;
        [NonSerialized] private bool m_activeSelf = true;
        [NonSerialized] internal bool m_isPrefab;
        [NonSerialized] private string m_goName;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_goName = name;
            m_transform = new Transform();
            Attach(m_transform);
            EngineHost.Register(this);
        }

        internal override string GetName()
        {
            return m_goName ?? string.Empty;
        }

        internal override void SetName(string value)
        {
            m_goName = value;
        }

        /// <summary>
        /// Any int is stored in this stub; Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        public Transform transform
        {
            get { return m_transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        // Active in the running scene: prefabs the host keeps, and their children, never are.
        internal bool IsLive
        {
            get
            {
                if (m_destroyed || !activeInHierarchy)
                    return false;
                for (Transform t = m_transform; t != null; t = t.parent)
                {
                    if (t.gameObject.m_isPrefab)
                        return false;
                }
                return true;
            }
        }

        internal void SetActiveSilently(bool value)
        {
            m_activeSelf = value;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            EngineHost.RefreshActiveState(this);
        }

        //--------------------------------------------------------------------------------------------------------------
        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        // Replaces the plain Transform by a RectTransform, as the engine does for UI objects.
        internal void ReplaceTransform(Transform newTransform)
        {
            Transform old = m_transform;
            newTransform.CopyFrom(old);
            m_components[m_components.IndexOf(old)] = newTransform;
            newTransform.m_gameObject = this;
            m_transform = newTransform;
            old.m_destroyed = true;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            foreach (object attribute in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type each RequireComponent names is added in this stub; Unity
                // also adds the second and third types the attribute names.
                Type required = ((RequireComponent)attribute).m_Type0;
                if (GetComponent(required) == null)
                    AddComponent(required);
            }

            // This stub makes no DisallowMultipleComponent check, so a second copy of such a
            // component is added; Unity refuses it, logs an error and returns null.
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Cloner.FillSerializedNulls(component, 0);
            if (component is Transform)
            {
                ReplaceTransform((Transform)component);
                return component;
            }
            Attach(component);
            EngineHost.RefreshActiveState(this);
            return component;
        }

        //--------------------------------------------------------------------------------------------------------------
        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && type.IsInstanceOfType(component))
                    return component;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            CollectComponents(found, false, true);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectComponents(found, true, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        private void CollectComponents<T>(List<T> found, bool recursive, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && component is T)
                    found.Add((T)(object)component);
            }
            if (!recursive)
                return;
            foreach (Transform child in m_transform.m_children)
                child.gameObject.CollectComponents(found, true, includeInactive);
        }
    }
}
