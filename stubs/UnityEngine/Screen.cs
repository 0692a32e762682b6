// Stand-in for UnityEngine.Screen (the engine can't be had here): the screen size the host sets.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;
    }
}
