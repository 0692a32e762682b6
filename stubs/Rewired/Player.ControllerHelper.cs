// Stand-in for Rewired's Player.ControllerHelper (the plug-in can't be had here): the controllers a
// player holds (the keyboard and the mouse may be held by several players, a joystick too when not
// removed from the others), its last active controller and its maps.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Rewired
{
    public sealed partial class Player
    {
        public sealed partial class ControllerHelper
        {
            private readonly Player m_player;
            private readonly List<Joystick> m_joysticks = new List<Joystick>();
            private readonly MapHelper m_maps = new MapHelper();
            private bool m_hasKeyboard;
            private bool m_hasMouse;

            internal ControllerHelper(Player player)
            {
                m_player = player;
            }

            public MapHelper maps
            {
                get { return m_maps; }
            }

            public bool hasMouse
            {
                get { return m_hasMouse; }
                set { m_hasMouse = value; }
            }

            public bool excludeFromControllerAutoAssignment { get; set; }

            public int joystickCount
            {
                get { return m_joysticks.Count; }
            }

            public IList<Joystick> Joysticks
            {
                get { return new ReadOnlyCollection<Joystick>(m_joysticks.ToArray()); }
            }

            // The keyboard, whether or not this player holds it.
            public Keyboard Keyboard
            {
                get { return ReInput.controllers.keyboard; }
            }

            public void AddController<T>(int controllerId, bool removeFromOtherPlayers) where T : Controller
            {
                Controller controller = ReInput.controllers.Find(typeof(T), controllerId);
                if (controller == null)
                {
                    Debug.LogError("Rewired: no " + typeof(T).Name + " with id " + controllerId + " to add to " + m_player.name + ".");
                    return;
                }
                AddController(controller, removeFromOtherPlayers);
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null || !ReInput.controllers.IsConnected(controller))
                {
                    Debug.LogError("Rewired: the controller to add to " + m_player.name + " is not connected.");
                    return;
                }
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.GetPlayers(true))
                    {
                        if (other != m_player)
                        {
                            other.controllers.Remove(controller);
                        }
                    }
                }
                switch (controller.type)
                {
                    case ControllerType.Keyboard:
                        m_hasKeyboard = true;
                        break;
                    case ControllerType.Mouse:
                        m_hasMouse = true;
                        break;
                    case ControllerType.Joystick:
                        if (!m_joysticks.Contains((Joystick)controller))
                        {
                            m_joysticks.Add((Joystick)controller);
                        }
                        break;
                }
            }

            public void ClearControllersOfType<T>() where T : Controller
            {
                if (typeof(T) == typeof(Joystick))
                {
                    foreach (Joystick joystick in m_joysticks.ToArray())
                    {
                        Remove(joystick);
                    }
                }
                else if (typeof(T) == typeof(Keyboard))
                {
                    m_hasKeyboard = false;
                }
                else if (typeof(T) == typeof(Mouse))
                {
                    m_hasMouse = false;
                }
            }

            public void ClearAllControllers()
            {
                ClearControllersOfType<Joystick>();
                m_hasKeyboard = false;
                m_hasMouse = false;
            }

            public bool ContainsController(ControllerType controllerType, int controllerId)
            {
                switch (controllerType)
                {
                    case ControllerType.Keyboard:
                        return m_hasKeyboard && controllerId == 0;
                    case ControllerType.Mouse:
                        return m_hasMouse && controllerId == 0;
                    case ControllerType.Joystick:
                        return m_joysticks.Exists(j => j.id == controllerId);
                    default:
                        return false;
                }
            }

            public Controller GetLastActiveController()
            {
                return m_player.lastActiveController;
            }

            internal bool Contains(Controller controller)
            {
                return ContainsController(controller.type, controller.id);
            }

            // A joystick taken from the player takes its values with it.
            internal void Remove(Controller controller)
            {
                switch (controller.type)
                {
                    case ControllerType.Keyboard:
                        m_hasKeyboard = false;
                        break;
                    case ControllerType.Mouse:
                        m_hasMouse = false;
                        break;
                    case ControllerType.Joystick:
                        if (m_joysticks.Remove((Joystick)controller))
                        {
                            m_player.DropSource(controller);
                        }
                        break;
                }
            }

            // Player 0 starts with the keyboard and the mouse; the others and the system player with nothing.
            internal void Reset()
            {
                m_joysticks.Clear();
                m_hasKeyboard = m_player.id == 0;
                m_hasMouse = m_player.id == 0;
                excludeFromControllerAutoAssignment = false;
                m_maps.Reset();
            }
        }
    }
}
