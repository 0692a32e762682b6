// Stand-in for UnityEngine.Cursor (the engine can't be had here): whether the OS cursor is shown.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
