// Stand-in for Rewired's ReInput.ControllerHelper (the plug-in can't be had here): the keyboard, the
// mouse and the plugged joysticks, whether input from the keyboard counts, and the last active controller.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Rewired
{
    public static partial class ReInput
    {
        public sealed class ControllerHelper
        {
            private readonly Keyboard m_keyboard = new Keyboard();
            private readonly Mouse m_mouse = new Mouse();
            private readonly List<Joystick> m_joysticks = new List<Joystick>();
            private int m_nextJoystickId;

            internal ControllerHelper()
            {
                keyboardEnabled = true;
            }

            public IList<Joystick> Joysticks
            {
                get { return new ReadOnlyCollection<Joystick>(m_joysticks.ToArray()); }
            }

            // While false, the keyboard's values count as 0.
            public bool keyboardEnabled { get; set; }

            // Null until a controller has been active.
            public Controller GetLastActiveController()
            {
                return lastActiveController;
            }

            // Assigned to any player, the system player included.
            public bool IsControllerAssigned(ControllerType controllerType, int controllerId)
            {
                foreach (Player player in players.GetPlayers(true))
                {
                    if (player.controllers.ContainsController(controllerType, controllerId))
                    {
                        return true;
                    }
                }
                return false;
            }

            internal Keyboard keyboard
            {
                get { return m_keyboard; }
            }

            internal Mouse mouse
            {
                get { return m_mouse; }
            }

            internal Controller lastActiveController { get; set; }

            internal Controller Find(Type controllerClass, int controllerId)
            {
                if (controllerClass == typeof(Keyboard))
                {
                    return controllerId == 0 ? m_keyboard : null;
                }
                if (controllerClass == typeof(Mouse))
                {
                    return controllerId == 0 ? m_mouse : null;
                }
                if (controllerClass == typeof(Joystick))
                {
                    return m_joysticks.Find(j => j.id == controllerId);
                }
                return null;
            }

            internal bool IsConnected(Controller controller)
            {
                return controller == m_keyboard || controller == m_mouse || m_joysticks.Contains(controller as Joystick);
            }

            internal Joystick AddJoystick()
            {
                Joystick joystick = new Joystick(m_nextJoystickId++);
                m_joysticks.Add(joystick);
                return joystick;
            }

            internal void RemoveJoystick(Joystick joystick)
            {
                m_joysticks.Remove(joystick);
            }

            internal void Reset()
            {
                m_joysticks.Clear();
                m_nextJoystickId = 0;
                keyboardEnabled = true;
                lastActiveController = null;
            }
        }
    }
}
