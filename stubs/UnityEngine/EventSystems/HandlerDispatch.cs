// Part of the stand-in, not engine API (the engine can't be had here): how the engine's ExecuteEvents
// sends an event to the handler components of an object, which the stand-in's EventSystem and
// PointerHost use. An event goes to every component of the object that implements the handler and
// is enabled on an object active in the running scene; what a handler throws is logged and the others
// still run.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    internal static class HandlerDispatch
    {
        // Sends the event to the object's handlers; true if there was at least one.
        public static bool Execute<T>(GameObject target, Action<T> send) where T : class, IEventSystemHandler
        {
            List<T> handlers = GetHandlers<T>(target);
            foreach (T handler in handlers)
            {
                try
                {
                    send(handler);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        // Sends the event to the nearest object, the target or a parent, that has a handler for it;
        // returns that object, or null.
        public static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> send) where T : class, IEventSystemHandler
        {
            GameObject handlerObject = GetEventHandler<T>(target);
            if (handlerObject != null)
                Execute(handlerObject, send);
            return handlerObject;
        }

        // The nearest object, the target or a parent, that has a handler for the event.
        public static GameObject GetEventHandler<T>(GameObject target) where T : class, IEventSystemHandler
        {
            if (target == null)
                return null;
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                if (GetHandlers<T>(t.gameObject).Count > 0)
                    return t.gameObject;
            }
            return null;
        }

        private static List<T> GetHandlers<T>(GameObject target) where T : class, IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            if (target == null)
                return handlers;
            foreach (Component component in target.GetComponents<Component>())
            {
                T handler = component as T;
                if (handler == null)
                    continue;
                Behaviour behaviour = component as Behaviour;
                if (behaviour != null && !(behaviour.enabled && behaviour.gameObject.IsLive))
                    continue;
                handlers.Add(handler);
            }
            return handlers;
        }
    }
}
