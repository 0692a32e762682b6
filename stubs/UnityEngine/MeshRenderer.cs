// Stand-in for UnityEngine.MeshRenderer (the engine can't be had here): a renderer whose bounds are its
// MeshFilter's mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
