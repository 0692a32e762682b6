/*
 * Builds the side wall mesh along one edge of a track section. BeginGenerate aligns the object
 * with the section mesh and creates an empty Mesh. GenerateVertices gets the vertices from the
 * section mesh using this border's width, height, angle, edge offset and side. FinalizeVisual
 * builds triangles and UVs from rings of four vertices, and EndGenerate recalculates normals and
 * bounds and assigns the mesh. The link to the previous border lets the UV coordinate along the
 * track continue from one section's border to the next.
 */
using UnityEngine;

public class TrackSectionBorder : MonoBehaviour
{
    [SerializeField]
    [Range(0f, 1f)]
    private float m_borderWidth = 0.5f;

    [SerializeField]
    [Range(0f, 10f)]
    private float m_borderHeight = 0.5f;

    [SerializeField]
    [Range(0f, 90f)]
    private float m_borderAngle;

    [SerializeField]
    [Range(-1f, 1f)]
    private float m_borderEdgeOffset;

    [SerializeField]
    [Range(0f, 1f)]
    private float m_borderFriction = 0.15f;

    private Mesh m_mesh;

    private Vector3[] m_vertices;

    private int[] m_triangles;

    private Vector2[] m_uv;

    public int SectionIndex { private get; set; }

    public TrackSectionMesh SectionMesh { private get; set; }

    public TrackSectionMesh.ETrackSide TrackSide { private get; set; }

    public TrackSectionBorder PrevBorder { private get; set; }

    public TrackSectionBorder NextBorder { private get; set; }

    public float Friction
    {
        get
        {
            return m_borderFriction;
        }
    }

    private Vector3[] Vertices
    {
        get
        {
            return m_vertices;
        }
    }

    private Vector2[] UV
    {
        get
        {
            return m_uv;
        }
    }

    public bool BeginGenerate()
    {
        if (SectionMesh == null)
        {
            Debug.LogError("Invalid member in TrackSectionBorder instance.");
            return false;
        }

        transform.position = SectionMesh.transform.position;
        transform.rotation = SectionMesh.transform.rotation;

        m_mesh = new Mesh();
        // A new mesh is made on every call, so vertices, triangles and UVs must all be set again
        // after BeginGenerate.
        m_mesh.name = string.Format("TrackSection_Border_{0}", SectionIndex);
        return true;
    }

    public void EndGenerate(bool clearProcedural = true)
    {
        m_mesh.RecalculateNormals();
        m_mesh.RecalculateBounds();

        // Requires a MeshFilter on this same object.
        GetComponent<MeshFilter>().mesh = m_mesh;

        // Triangles and UVs are dropped while vertices stay. GenerateUV on the next border reads
        // this border's UVs, so it must run before this clearing.
        if (clearProcedural)
        {
            m_triangles = null;
            m_uv = null;
        }
    }

    public void GenerateVertices()
    {
        GenerateVertices(out m_vertices, m_borderAngle);
        m_mesh.vertices = m_vertices;
    }

    public void FinalizeVisual()
    {
        GenerateTriangles(out m_triangles);
        m_mesh.triangles = m_triangles;

        GenerateUV(out m_uv);
        m_mesh.uv = m_uv;
    }

    public void GenerateVertices(out Vector3[] vertices, float angle)
    {
        SectionMesh.GenerateBorderVertices(out vertices, m_borderWidth, m_borderHeight, angle, m_borderEdgeOffset, TrackSide);
    }

    public void GenerateTriangles(out int[] triangles)
    {
        int numVertices = m_vertices.Length;

        // 3 vertices per edge, 2 edges per quad -> 6
        int numEdges = ((numVertices - 4) >> 2);
        // Vertices come in rings of four across the border, so each pair of neighbouring rings
        // gives 3 quads. Example: 12 vertices form 3 rings, numEdges is 2, and the array holds 2 *
        // 18 = 36 indices.
        triangles = new int[(numEdges * 6) * 3];

        int currentTriangleIndex = 0;
        for (int i = 0; i < numVertices - 4; i += 4)
        {
            for (int j = 0; j < 3; ++j)
            {
                triangles[currentTriangleIndex++] = i + j;
                triangles[currentTriangleIndex++] = i + j + 4;
                triangles[currentTriangleIndex++] = i + j + 1;

                triangles[currentTriangleIndex++] = i + j + 1;
                triangles[currentTriangleIndex++] = i + j + 4;
                triangles[currentTriangleIndex++] = i + j + 5;
            }
        }
    }

    public void GenerateUV(out Vector2[] uv)
    {
        int numVertices = m_vertices.Length;
        uv = new Vector2[numVertices];
        // Continues from the last v of the previous border so the texture runs on without a seam;
        // section 0 or an unlinked border starts at 0.
        float prevV = PrevBorder != null && SectionIndex > 0 ? PrevBorder.UV[PrevBorder.UV.Length - 1].y : 0f;

        for (int i = 0; i < numVertices; i += 4)
        {
            if (i > 0)
            {
                // v grows by the distance between the first vertices of consecutive rings.
                prevV += Vector3.Distance(m_vertices[i], m_vertices[i - 4]);
            }

            for (int j = 0; j < 4; ++j)
            {
                // u steps 0, 1/3, 2/3, 1 across the four vertices of a ring.
                uv[i + j].x = j / 3f;
                uv[i + j].y = prevV;
            }
        }
    }

    public void ExtractProceduralData(ref TrackProceduralData trackData)
    {
        TrackProceduralData.BorderData data = new TrackProceduralData.BorderData();
        // The instance ID identifies this border in the data stored under its section index and
        // side.
        data.Id = gameObject.GetInstanceID();
        data.Friction = m_borderFriction;

        trackData.SetBorderData(SectionIndex, TrackSide, data);
    }
}
