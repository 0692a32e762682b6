// Stand-in for Rewired's Player.ControllerHelper.MapHelper (the plug-in can't be had here): which map
// categories are enabled, per controller type. Kept as state only: it does not filter input, since the
// host sets action values directly. Every map starts enabled.
using System.Collections.Generic;

namespace Rewired
{
    public sealed partial class Player
    {
        public sealed partial class ControllerHelper
        {
            public sealed class MapHelper
            {
                private static readonly ControllerType[] s_controllerTypes =
                {
                    ControllerType.Keyboard, ControllerType.Mouse, ControllerType.Joystick, ControllerType.Custom
                };

                // The state of the categories not set one by one since the last SetAllMapsEnabled.
                private bool m_allEnabled = true;
                private readonly Dictionary<KeyValuePair<ControllerType, int>, bool> m_enabled = new Dictionary<KeyValuePair<ControllerType, int>, bool>();

                internal MapHelper()
                {
                }

                // The bool is named "enabled", as the game passes it by that name (TrackEditor.cs).
                public void SetAllMapsEnabled(bool enabled)
                {
                    m_enabled.Clear();
                    m_allEnabled = enabled;
                }

                public void SetMapsEnabled(bool enabled, int categoryId)
                {
                    foreach (ControllerType controllerType in s_controllerTypes)
                    {
                        SetMapsEnabled(enabled, controllerType, categoryId);
                    }
                }

                public void SetMapsEnabled(bool enabled, ControllerType controllerType, int categoryId)
                {
                    m_enabled[new KeyValuePair<ControllerType, int>(controllerType, categoryId)] = enabled;
                }

                internal bool IsEnabled(ControllerType controllerType, int categoryId)
                {
                    bool enabled;
                    if (m_enabled.TryGetValue(new KeyValuePair<ControllerType, int>(controllerType, categoryId), out enabled))
                    {
                        return enabled;
                    }
                    return m_allEnabled;
                }

                internal void Reset()
                {
                    m_enabled.Clear();
                    m_allEnabled = true;
                }
            }
        }
    }
}
