// Stand-in for Rewired's ReInput (the plug-in can't be had here): the players, the controllers and the
// controller events. Each frame, on EngineHost.BeforeUpdate, it takes the action values the host set
// and fires the players' input event delegates.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static partial class ReInput
    {
        private static readonly ControllerHelper s_controllers;
        private static readonly PlayerHelper s_players;

        static ReInput()
        {
            s_controllers = new ControllerHelper();
            s_players = new PlayerHelper();
            EngineHost.BeforeUpdate += Step;
        }

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;

        public static bool isReady
        {
            get { return true; }
        }

        public static PlayerHelper players
        {
            get { return s_players; }
        }

        public static ControllerHelper controllers
        {
            get { return s_controllers; }
        }

        //--------------------------------------------------------------------------------------------------------------
        #region Stand-in side (InputHost)

        // Given to the first game player, in id order, that has no joystick and is not excluded from
        // auto-assignment, then announced.
        internal static Joystick PlugJoystick()
        {
            Joystick joystick = s_controllers.AddJoystick();
            foreach (Player player in s_players.GetPlayers(false))
            {
                if (player.controllers.joystickCount == 0 && !player.controllers.excludeFromControllerAutoAssignment)
                {
                    player.controllers.AddController(joystick, false);
                    break;
                }
            }
            Raise(ControllerConnectedEvent, joystick);
            return joystick;
        }

        // Announced while still assigned, then taken from every player with its values.
        internal static void UnplugJoystick(int joystickId)
        {
            Joystick joystick = (Joystick)s_controllers.Find(typeof(Joystick), joystickId);
            if (joystick == null)
            {
                throw new ArgumentException("no joystick " + joystickId + " is plugged");
            }
            Raise(ControllerPreDisconnectEvent, joystick);
            foreach (Player player in s_players.GetPlayers(true))
            {
                player.controllers.Remove(joystick);
            }
            s_controllers.RemoveJoystick(joystick);
        }

        internal static void Reset()
        {
            ControllerConnectedEvent = null;
            ControllerPreDisconnectEvent = null;
            s_controllers.Reset();
            foreach (Player player in s_players.GetPlayers(true))
            {
                player.Reset();
            }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Frame

        // All values are taken first, then the delegates registered at that point fire: those added
        // during dispatch fire from the next frame, those removed during dispatch no longer fire.
        private static void Step()
        {
            IList<Player> players = s_players.GetPlayers(true);
            foreach (Player player in players)
            {
                player.AdvanceFrame(Time.unscaledDeltaTime, s_controllers.keyboardEnabled);
            }
            List<InputEventRegistration[]> registrations = new List<InputEventRegistration[]>();
            foreach (Player player in players)
            {
                registrations.Add(player.SnapshotRegistrations());
            }
            for (int i = 0; i < players.Count; ++i)
            {
                foreach (InputEventRegistration registration in registrations[i])
                {
                    players[i].Fire(registration);
                }
            }
        }

        // What a handler throws is logged, as the engine does, and the other handlers still run.
        private static void Raise(Action<ControllerStatusChangedEventArgs> handlers, Controller controller)
        {
            if (handlers == null)
            {
                return;
            }
            ControllerStatusChangedEventArgs args = new ControllerStatusChangedEventArgs(controller.name, controller.id, controller.type);
            foreach (Action<ControllerStatusChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(args);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        #endregion
    }
}
