// Stand-in for UnityEngine.MeshCollider (the engine can't be had here): the triangles of its shared
// mesh.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }
    }
}
