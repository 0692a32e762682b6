// Stand-in for UnityEngine.MeshFilter (the engine can't be had here): the mesh a renderer would draw.
// Reading mesh gives this filter its own copy of a shared mesh, as the engine does.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool m_ownsMesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; m_ownsMesh = false; }
        }

        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_ownsMesh)
                {
                    m_Mesh = Instantiate(m_Mesh);
                    m_ownsMesh = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_ownsMesh = true; }
        }
    }
}
