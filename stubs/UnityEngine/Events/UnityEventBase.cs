// Stand-in for UnityEngine.Events.UnityEventBase (the engine can't be had here): the listeners of a
// UnityEvent. Persistent listeners are the ones the engine's inspector stores with a scene or prefab;
// here the host builds scenes and prefabs in code, and AddPersistentListener is the stand-in's way for
// it to do what the inspector does. They are kept in a serialized list, so Instantiate copies them and
// points targets inside the cloned hierarchy at the clones. Listeners added from script
// (AddListener) are runtime listeners and are not copied. Invoke calls the persistent listeners first,
// then the runtime ones, each on the list as it was when Invoke started.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] private List<Delegate> m_RuntimeCalls = new List<Delegate>();

        //--------------------------------------------------------------------------------------------------------------
        #region Persistent listeners

        public int GetPersistentEventCount()
        {
            return PersistentCalls.Count;
        }

        // A listener as the inspector stores it: a method with no parameter on a UnityEngine.Object.
        public void AddPersistentListener(UnityAction call)
        {
            AddPersistentCall(call, PersistentCall.EMode.Void, 0);
        }

        // A listener as the inspector stores it, with the fixed int argument it is called with.
        public void AddPersistentListener(UnityAction<int> call, int argument)
        {
            AddPersistentCall(call, PersistentCall.EMode.Int, argument);
        }

        // Keeps the delegate's target object and method name only, as the inspector does.
        internal void AddPersistentCall(Delegate call, PersistentCall.EMode mode, int intArgument)
        {
            if (call == null)
                throw new ArgumentNullException("call");
            Object target = call.Target as Object;
            if (ReferenceEquals(target, null))
                throw new ArgumentException(string.Format("A persistent listener needs a method of a UnityEngine.Object; {0} isn't one.", call.Method.Name));
            PersistentCalls.Add(new PersistentCall(target, call.Method.Name, mode, intArgument));
        }

        private List<PersistentCall> PersistentCalls
        {
            get
            {
                if (m_PersistentCalls == null)
                    m_PersistentCalls = new List<PersistentCall>();
                return m_PersistentCalls;
            }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Runtime listeners

        // Only the listeners added from script: persistent ones stay.
        public void RemoveAllListeners()
        {
            RuntimeCalls.Clear();
        }

        protected void AddRuntimeCall(Delegate call)
        {
            if (call != null)
                RuntimeCalls.Add(call);
        }

        protected void RemoveRuntimeCall(Delegate call)
        {
            if (call != null)
                RuntimeCalls.RemoveAll(listener => listener.Equals(call));
        }

        private List<Delegate> RuntimeCalls
        {
            get
            {
                if (m_RuntimeCalls == null)
                    m_RuntimeCalls = new List<Delegate>();
                return m_RuntimeCalls;
            }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        // Persistent listeners get the event's arguments, their fixed one or none; runtime listeners are
        // handed to invokeRuntimeCall. A listener whose target object was destroyed is skipped.
        protected void InvokeCalls(object[] eventArgs, Type[] eventArgTypes, Action<Delegate> invokeRuntimeCall)
        {
            PersistentCall[] persistentCalls = PersistentCalls.ToArray();
            Delegate[] runtimeCalls = RuntimeCalls.ToArray();

            foreach (PersistentCall call in persistentCalls)
                call.Invoke(eventArgs, eventArgTypes);

            foreach (Delegate call in runtimeCalls)
            {
                Object target = call.Target as Object;
                if (!ReferenceEquals(target, null) && target == null)
                    continue;
                invokeRuntimeCall(call);
            }
        }
    }
}
