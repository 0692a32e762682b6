// Stand-in for the engine's legacy UnityEngine.Input (the engine can't be had here): the mouse position
// and the keys pressed this frame, as the host sets them through EngineHost.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        public static bool anyKeyDown
        {
            get { return s_keysDown.Count > 0; }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_keysDown.Contains(key);
        }
    }
}
