// Stand-in for UnityEngine.Sprite (the engine can't be had here): art is a blank placeholder with a
// name.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
    }
}
