// The host's and the tests' handle on the Rewired stand-in, not Rewired API: plug and unplug joysticks,
// set action values, move the mouse, read the kept map state and bring everything back to its start.
// Values set here are seen by the game from the next frame step (EngineHost.Step).
using System;

namespace Rewired
{
    public static class InputHost
    {
        // Auto-assigned to the first game player without a joystick, then ReInput.ControllerConnectedEvent.
        public static Joystick PlugJoystick()
        {
            return ReInput.PlugJoystick();
        }

        // ReInput.ControllerPreDisconnectEvent first, while still assigned; then the joystick and its values go.
        public static void UnplugJoystick(int joystickId)
        {
            ReInput.UnplugJoystick(joystickId);
        }

        public static void SetButton(int playerId, int actionId, bool pressed, Controller source = null)
        {
            SetAxis(playerId, actionId, pressed ? 1.0f : 0.0f, source);
        }

        // A null source is the player's first joystick if it has one, else the keyboard. A joystick must
        // be held by the player to give it a non-zero value.
        public static void SetAxis(int playerId, int actionId, float value, Controller source = null)
        {
            Player player = FindPlayer(playerId);
            if (float.IsNaN(value))
            {
                throw new ArgumentException("the value of action " + actionId + " is not a number");
            }
            if (source == null)
            {
                source = player.controllers.joystickCount > 0 ? (Controller)player.controllers.Joysticks[0] : ReInput.controllers.keyboard;
            }
            if (!ReInput.controllers.IsConnected(source))
            {
                throw new ArgumentException(source.name + " is not plugged");
            }
            if (value != 0.0f && source.type == ControllerType.Joystick && !player.controllers.Contains(source))
            {
                throw new InvalidOperationException(player.name + " does not hold " + source.name);
            }
            player.SetValue(actionId, source, value);
        }

        // The mouse becomes the last active controller, globally and for the players that hold it.
        public static void MouseMoved()
        {
            Mouse mouse = ReInput.controllers.mouse;
            ReInput.controllers.lastActiveController = mouse;
            foreach (Player player in ReInput.players.GetPlayers(true))
            {
                if (player.controllers.hasMouse)
                {
                    player.lastActiveController = mouse;
                }
            }
        }

        public static bool IsMapEnabled(int playerId, ControllerType controllerType, int categoryId)
        {
            return FindPlayer(playerId).controllers.maps.IsEnabled(controllerType, categoryId);
        }

        // The start state: no joysticks (ids start again at 0), the keyboard and the mouse held by player 0
        // only, the keyboard enabled, every player playing and not excluded from auto-assignment, every
        // map enabled, no values, no input event delegates, no controller event handlers, and no last
        // active controller.
        public static void Reset()
        {
            ReInput.Reset();
        }

        private static Player FindPlayer(int playerId)
        {
            if ((playerId < 0 || playerId > 3) && playerId != Player.SystemPlayerId)
            {
                throw new ArgumentOutOfRangeException("playerId", playerId, "players are 0 to 3 and " + Player.SystemPlayerId + " (system)");
            }
            return ReInput.players.GetPlayer(playerId);
        }
    }
}
