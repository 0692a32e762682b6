// Part of the Rewired stand-in, not a Rewired type: one player's value of one action, kept per source
// controller, and the frame step that turns value changes into input events.
using System;
using System.Collections.Generic;

namespace Rewired
{
    internal sealed class ActionState
    {
        /// <summary>
        /// The short- and long-press times are fixed here for every action, while Rewired takes
        /// them from the input behavior assigned to each action.
        /// </summary>
        private const double ShortPressTime = 0.25;
        private const double LongPressTime = 1.0;
        private const double TimeEpsilon = 1e-6;

        // An action no one has set: every value 0.
        public static readonly ActionState Idle = new ActionState();

        private sealed class Source
        {
            public Controller controller;
            // As the host set it.
            public float live;
            // As this frame and the frame before saw it.
            public float frame;
            public float previousFrame;
        }

        private readonly List<Source> m_sources = new List<Source>();
        private float m_value;
        private float m_previousValue;
        private double m_heldTime;
        private double m_previousHeldTime;

        public float value
        {
            get { return m_value; }
        }

        public bool buttonDown
        {
            get { return m_previousValue <= 0.0f && m_value > 0.0f; }
        }

        public bool buttonUp
        {
            get { return m_previousValue > 0.0f && m_value <= 0.0f; }
        }

        // Returns true when the source's value goes from 0 to non-zero.
        public bool SetLive(Controller controller, float value)
        {
            Source source = Find(controller);
            if (source == null)
            {
                if (value == 0.0f)
                {
                    return false;
                }
                source = new Source { controller = controller };
                m_sources.Add(source);
            }
            bool activated = source.live == 0.0f && value != 0.0f;
            source.live = value;
            return activated;
        }

        // The source's values go at once; the action's value follows at the next frame step.
        public void Drop(Controller controller)
        {
            m_sources.RemoveAll(s => s.controller == controller);
        }

        // Takes the values as the host left them, the keyboard counting only while it is enabled.
        public void Advance(double deltaTime, bool keyboardEnabled)
        {
            m_previousValue = m_value;
            m_previousHeldTime = m_heldTime;
            m_value = 0.0f;
            foreach (Source source in m_sources)
            {
                source.previousFrame = source.frame;
                bool counts = keyboardEnabled || source.controller.type != ControllerType.Keyboard;
                source.frame = counts ? source.live : 0.0f;
                if (Math.Abs(source.frame) > Math.Abs(m_value))
                {
                    m_value = source.frame;
                }
            }
            m_sources.RemoveAll(s => s.live == 0.0f && s.frame == 0.0f && s.previousFrame == 0.0f);

            if (m_value > 0.0f)
            {
                m_heldTime = m_previousValue > 0.0f ? m_heldTime + deltaTime : 0.0;
            }
            else
            {
                m_heldTime = 0.0;
            }
        }

        // The sources that are non-zero this frame, and those released this frame: a ButtonJustReleased
        // handler (MenuPilotSelection's join) asks which controller it was.
        public List<Controller> CurrentSources()
        {
            List<Controller> controllers = new List<Controller>();
            foreach (Source source in m_sources)
            {
                if (source.frame != 0.0f || source.previousFrame != 0.0f)
                {
                    controllers.Add(source.controller);
                }
            }
            return controllers;
        }

        public bool Fires(InputActionEventType eventType, float seconds)
        {
            bool pressed = m_value > 0.0f;
            bool justReleased = buttonUp;
            switch (eventType)
            {
                case InputActionEventType.Update: return true;
                case InputActionEventType.ButtonPressed: return pressed;
                case InputActionEventType.ButtonJustPressed: return buttonDown;
                case InputActionEventType.ButtonJustReleased: return justReleased;
                case InputActionEventType.ButtonPressedForTime: return pressed && Reached(m_heldTime, seconds);
                case InputActionEventType.ButtonPressedForTimeJustReleased: return justReleased && Reached(m_previousHeldTime, seconds);
                case InputActionEventType.ButtonShortPressed: return pressed && Reached(m_heldTime, ShortPressTime);
                case InputActionEventType.ButtonJustShortPressed: return JustReached(ShortPressTime);
                case InputActionEventType.ButtonLongPressed: return pressed && Reached(m_heldTime, LongPressTime);
                case InputActionEventType.ButtonJustLongPressed: return JustReached(LongPressTime);
                case InputActionEventType.ButtonLongPressJustReleased: return justReleased && Reached(m_previousHeldTime, LongPressTime);
                case InputActionEventType.NegativeButtonPressed: return m_value < 0.0f;
                case InputActionEventType.NegativeButtonJustPressed: return m_previousValue >= 0.0f && m_value < 0.0f;
                case InputActionEventType.NegativeButtonJustReleased: return m_previousValue < 0.0f && m_value >= 0.0f;
                case InputActionEventType.Axis: return true;
                case InputActionEventType.AxisActive: return m_value != 0.0f;
                case InputActionEventType.AxisInactive: return m_value == 0.0f;
                default: return false;
            }
        }

        private bool JustReached(double time)
        {
            bool wasHeldLongEnough = m_previousValue > 0.0f && Reached(m_previousHeldTime, time);
            return m_value > 0.0f && Reached(m_heldTime, time) && !wasHeldLongEnough;
        }

        private static bool Reached(double heldTime, double time)
        {
            return heldTime + TimeEpsilon >= time;
        }

        private Source Find(Controller controller)
        {
            foreach (Source source in m_sources)
            {
                if (source.controller == controller)
                {
                    return source;
                }
            }
            return null;
        }
    }
}
