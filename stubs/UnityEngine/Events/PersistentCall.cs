// Stand-in for the engine's UnityEngine.Events.PersistentCall (the engine can't be had here): one
// listener of a UnityEvent as the inspector stores it, a target object, a method name and the argument
// it is called with, resolved by name when the event is invoked.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    [Serializable]
    internal class PersistentCall
    {
        private const BindingFlags AnyMethod = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal enum EMode { Void, EventDefined, Int }

        [SerializeField] private Object m_Target;
        [SerializeField] private string m_MethodName;
        // Whether the method takes nothing, the event's own arguments, or the fixed int argument.
        [SerializeField] private EMode m_Mode;
        [SerializeField] private int m_IntArgument;

        public PersistentCall()
        {
        }

        public PersistentCall(Object target, string methodName, EMode mode, int intArgument)
        {
            m_Target = target;
            m_MethodName = methodName;
            m_Mode = mode;
            m_IntArgument = intArgument;
        }

        // Calls the method on the target; a destroyed target or a method that can't be found is skipped.
        public void Invoke(object[] eventArgs, Type[] eventArgTypes)
        {
            if (m_Target == null || string.IsNullOrEmpty(m_MethodName))
                return;
            Type[] parameterTypes = m_Mode == EMode.EventDefined ? eventArgTypes : m_Mode == EMode.Int ? new[] { typeof(int) } : Type.EmptyTypes;
            MethodInfo method = null;
            for (Type t = m_Target.GetType(); t != null && method == null; t = t.BaseType)
                method = t.GetMethod(m_MethodName, AnyMethod, null, parameterTypes, null);
            if (method == null)
            {
                Debug.LogWarning(string.Format("Method {0} not found on {1} for a persistent listener.", m_MethodName, m_Target));
                return;
            }
            try
            {
                method.Invoke(m_Target, m_Mode == EMode.EventDefined ? eventArgs : m_Mode == EMode.Int ? new object[] { m_IntArgument } : new object[0]);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
