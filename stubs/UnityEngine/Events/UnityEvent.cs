// Stand-in for UnityEngine.Events.UnityEvent and UnityEvent<T0> (the engine can't be had here): an
// event with persistent listeners (as the inspector stores them) and runtime listeners; see
// UnityEventBase.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddRuntimeCall(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveRuntimeCall(call);
        }

        public void Invoke()
        {
            InvokeCalls(new object[0], Type.EmptyTypes, call => ((UnityAction)call)());
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private static readonly Type[] s_argumentTypes = new Type[] { typeof(T0) };

        public void AddListener(UnityAction<T0> call)
        {
            AddRuntimeCall(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveRuntimeCall(call);
        }

        // A listener as the inspector stores it that takes the event's own argument (a "dynamic" one).
        public void AddPersistentListener(UnityAction<T0> call)
        {
            AddPersistentCall(call, PersistentCall.EMode.EventDefined, 0);
        }

        public void Invoke(T0 arg0)
        {
            InvokeCalls(new object[] { arg0 }, s_argumentTypes, call => ((UnityAction<T0>)call)(arg0));
        }
    }
}
