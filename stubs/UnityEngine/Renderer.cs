// Stand-in for UnityEngine.Renderer (the engine can't be had here): materials and bounds as data;
// nothing is drawn. Reading material gives this renderer its own copy, as the engine does.
namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_Material;
        private bool m_ownsMaterial;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material sharedMaterial
        {
            get { return m_Material; }
            set { m_Material = value; m_ownsMaterial = false; }
        }

        public Material material
        {
            get
            {
                if (m_Material != null && !m_ownsMaterial)
                {
                    m_Material = new Material(m_Material);
                    m_ownsMaterial = true;
                }
                return m_Material;
            }
            set { m_Material = value; m_ownsMaterial = false; }
        }

        // The world box around the mesh of the object's MeshFilter; a renderer without one is a point.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; ++corner)
                {
                    Vector3 offset = new Vector3((corner & 1) != 0 ? 1 : -1, (corner & 2) != 0 ? 1 : -1, (corner & 4) != 0 ? 1 : -1);
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, offset)));
                }
                return world;
            }
        }
    }
}
