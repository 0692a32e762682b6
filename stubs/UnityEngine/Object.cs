// Stand-in for UnityEngine.Object (the engine can't be had here): names, instance ids, the engine's
// null rule for destroyed objects, Destroy at the end of the frame and Instantiate as the engine does.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] private static int s_nextInstanceId;
        [NonSerialized] private readonly int m_instanceId;
        [NonSerialized] private string m_name;
        [NonSerialized] internal bool m_destroyed;

        public Object()
        {
            // Instance ids count up from 1 for every object made here. The engine instead gives
            // objects made at run time negative ids, so code that reads the sign of an id behaves
            // differently here.
            m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return m_name ?? string.Empty;
        }

        internal virtual void SetName(string value)
        {
            m_name = value;
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", name, GetType().FullName);
        }

        public override bool Equals(object other)
        {
            Object obj = other as Object;
            if (ReferenceEquals(obj, null) && other != null)
                return false;
            return this == obj;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        //--------------------------------------------------------------------------------------------------------------
        // The engine's null rule: a destroyed object compares equal to null and converts to false.
        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        //--------------------------------------------------------------------------------------------------------------
        public static void Destroy(Object obj, float t = 0.0f)
        {
            if (IsNull(obj))
                return;
            EngineHost.ScheduleDestroy(obj, t);
        }

        //--------------------------------------------------------------------------------------------------------------
        public static Object Instantiate(Object original)
        {
            return Cloner.Instantiate(original, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Instantiate(original, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Instantiate(original, position, rotation);
        }

        //--------------------------------------------------------------------------------------------------------------
        // Only objects in the running scene: prefabs the host keeps and inactive objects are left out.
        // The first live one, or null.
        public static T FindObjectOfType<T>() where T : Object
        {
            Object[] found = FindObjectsOfType(typeof(T));
            return found.Length > 0 ? (T)found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object obj in FindObjectsOfType(typeof(T)))
                found.Add((T)obj);
            return found.ToArray();
        }

        internal static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in EngineHost.LiveGameObjects())
            {
                if (!go.IsLive)
                    continue;
                if (type.IsInstanceOfType(go))
                    found.Add(go);
                foreach (Component component in go.m_components)
                {
                    // A disabled Behaviour is left out here, unlike the engine, whose
                    // FindObjectsOfType still returns disabled components on active objects.
                    if (type.IsInstanceOfType(component) && !component.m_destroyed
                        && (!(component is Behaviour) || ((Behaviour)component).enabled))
                        found.Add(component);
                }
            }
            return found.ToArray();
        }
    }
}
