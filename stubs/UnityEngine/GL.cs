// Stand-in for UnityEngine.GL (the engine can't be had here): immediate-mode drawing, a no-op; nothing
// is drawn.
namespace UnityEngine
{
    public static class GL
    {
        public const int LINES = 1;

        public static void Begin(int mode)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void End()
        {
        }
    }
}
