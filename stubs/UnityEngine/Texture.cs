// Stand-in for UnityEngine.Texture (the engine can't be had here): art is a blank placeholder.
namespace UnityEngine
{
    public class Texture : Object
    {
    }
}
