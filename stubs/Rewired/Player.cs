// Stand-in for Rewired's Player (the plug-in can't be had here): players 0 to 3 and the system player,
// each with its controllers, its action values (set by the host through InputHost) and its input
// event delegates, fired by ReInput's frame step.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Rewired
{
    public sealed partial class Player
    {
        internal const int SystemPlayerId = 9999999;

        private readonly int m_id;
        private readonly string m_name;
        private readonly string m_descriptiveName;
        private readonly ControllerHelper m_controllers;
        private readonly Dictionary<int, ActionState> m_actions = new Dictionary<int, ActionState>();
        private readonly List<InputEventRegistration> m_registrations = new List<InputEventRegistration>();
        private Controller m_lastActiveController;

        internal Player(int id, string name, string descriptiveName)
        {
            m_id = id;
            m_name = name;
            m_descriptiveName = descriptiveName;
            m_controllers = new ControllerHelper(this);
            m_controllers.Reset();
            // Every player starts playing here. Rewired takes each player's starting state from
            // its Input Manager settings.
            isPlaying = true;
        }

        public int id
        {
            get { return m_id; }
        }

        public string name
        {
            get { return m_name; }
        }

        public string descriptiveName
        {
            get { return m_descriptiveName; }
        }

        public bool isPlaying { get; set; }

        public ControllerHelper controllers
        {
            get { return m_controllers; }
        }

        //--------------------------------------------------------------------------------------------------------------
        #region Values

        public bool GetButton(int actionId)
        {
            return State(actionId).value > 0.0f;
        }

        public bool GetButtonDown(int actionId)
        {
            return State(actionId).buttonDown;
        }

        public bool GetButtonUp(int actionId)
        {
            return State(actionId).buttonUp;
        }

        public float GetAxis(int actionId)
        {
            return State(actionId).value;
        }

        public Vector2 GetAxis2D(int xAxisActionId, int yAxisActionId)
        {
            return new Vector2(GetAxis(xAxisActionId), GetAxis(yAxisActionId));
        }

        public IList<InputActionSourceData> GetCurrentInputSources(int actionId)
        {
            List<InputActionSourceData> sources = new List<InputActionSourceData>();
            foreach (Controller controller in State(actionId).CurrentSources())
            {
                sources.Add(new InputActionSourceData(controller));
            }
            return new ReadOnlyCollection<InputActionSourceData>(sources);
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Input event delegates

        // With no event type, the delegate fires every frame (InputActionEventType.Update).
        public void AddInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop, int actionId)
        {
            AddInputEventDelegate(callback, updateLoop, InputActionEventType.Update, actionId, null);
        }

        public void AddInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop, InputActionEventType eventType, int actionId)
        {
            AddInputEventDelegate(callback, updateLoop, eventType, actionId, null);
        }

        public void AddInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop, InputActionEventType eventType, int actionId, object[] arguments)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            float seconds = 0.0f;
            if (arguments != null && arguments.Length > 0 && arguments[0] != null)
            {
                seconds = Convert.ToSingle(arguments[0], System.Globalization.CultureInfo.InvariantCulture);
            }
            m_registrations.Add(new InputEventRegistration
            {
                callback = callback,
                updateLoop = updateLoop,
                eventType = eventType,
                actionId = actionId,
                seconds = seconds
            });
        }

        // Removes every registration of the callback.
        public void RemoveInputEventDelegate(Action<InputActionEventData> callback)
        {
            RemoveRegistrations(r => r.callback == callback);
        }

        // Removes the registrations made with the same callback, loop and action and no event type.
        public void RemoveInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop, int actionId)
        {
            RemoveInputEventDelegate(callback, updateLoop, InputActionEventType.Update, actionId);
        }

        public void RemoveInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop, InputActionEventType eventType, int actionId)
        {
            RemoveRegistrations(r => r.callback == callback && r.updateLoop == updateLoop && r.eventType == eventType && r.actionId == actionId);
        }

        public void ClearInputEventDelegates()
        {
            RemoveRegistrations(r => true);
        }

        private void RemoveRegistrations(Predicate<InputEventRegistration> match)
        {
            foreach (InputEventRegistration registration in m_registrations)
            {
                if (match(registration))
                {
                    registration.removed = true;
                }
            }
            m_registrations.RemoveAll(r => r.removed);
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Stand-in side (ReInput and InputHost)

        internal Controller lastActiveController
        {
            get { return m_lastActiveController; }
            set { m_lastActiveController = value; }
        }

        // A source going from 0 to non-zero becomes this player's and the global last active controller.
        internal void SetValue(int actionId, Controller source, float value)
        {
            ActionState state;
            if (!m_actions.TryGetValue(actionId, out state))
            {
                if (value == 0.0f)
                {
                    return;
                }
                state = new ActionState();
                m_actions[actionId] = state;
            }
            bool activated = state.SetLive(source, value);
            bool counts = source.type != ControllerType.Keyboard || ReInput.controllers.keyboardEnabled;
            if (activated && counts)
            {
                m_lastActiveController = source;
                ReInput.controllers.lastActiveController = source;
            }
        }

        // The values this player had from a controller it no longer holds.
        internal void DropSource(Controller source)
        {
            foreach (ActionState state in m_actions.Values)
            {
                state.Drop(source);
            }
        }

        internal void AdvanceFrame(double deltaTime, bool keyboardEnabled)
        {
            foreach (ActionState state in m_actions.Values)
            {
                state.Advance(deltaTime, keyboardEnabled);
            }
        }

        internal InputEventRegistration[] SnapshotRegistrations()
        {
            return m_registrations.ToArray();
        }

        // What a delegate throws is logged, as the engine does, and the other delegates still fire.
        internal void Fire(InputEventRegistration registration)
        {
            // FixedUpdate and OnGUI registrations are kept but never fire in this stub. Rewired
            // fires each delegate in the update loop it was registered for.
            if (registration.removed || registration.updateLoop != UpdateLoopType.Update)
            {
                return;
            }
            if (!State(registration.actionId).Fires(registration.eventType, registration.seconds))
            {
                return;
            }
            try
            {
                registration.callback(new InputActionEventData(this, registration.actionId, registration.eventType));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal void Reset()
        {
            foreach (InputEventRegistration registration in m_registrations)
            {
                registration.removed = true;
            }
            m_registrations.Clear();
            m_actions.Clear();
            m_lastActiveController = null;
            isPlaying = true;
            m_controllers.Reset();
        }

        private ActionState State(int actionId)
        {
            ActionState state;
            return m_actions.TryGetValue(actionId, out state) ? state : ActionState.Idle;
        }

        #endregion
    }
}
