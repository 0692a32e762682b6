/*
 * Builds a mesh collider aligned with a track section mesh and reports objects that enter it.
 * BeginGenerate needs SectionMesh set; it copies that mesh's position and rotation and creates a
 * new named mesh. EndGenerate then assigns the mesh to the MeshCollider and drops the vertex and
 * triangle arrays. OnTriggerEnter forwards the section index and the entering object to
 * subscribers.
 */
using UnityEngine;

public class TrackSectionTrigger : MonoBehaviour
{
    private Mesh m_colliderMesh;
    private Vector3[] m_colliderVertices;
    private int[] m_colliderTriangles;

    public delegate void OnSectionTriggerEnterAction(int sectionIndex, GameObject gameObject);
    public event OnSectionTriggerEnterAction OnSectionTriggerEnter;

    public int SectionIndex { private get; set; }
    public TrackSectionMesh SectionMesh { private get; set; }
    
    public bool BeginGenerate()
    {
        if (SectionMesh == null)
        {
            Debug.LogError("Invalid member in TrackSectionTrigger instance.");
            return false;
        }

        transform.position = SectionMesh.transform.position;
        transform.rotation = SectionMesh.transform.rotation;

        m_colliderMesh = new Mesh();
        m_colliderMesh.name = string.Format("TrackSection_Collider_{0}", SectionIndex);

        return true;
    }

    public void EndGenerate()
    {
        // Requires a MeshCollider on the same GameObject.
        GetComponent<MeshCollider>().sharedMesh = m_colliderMesh;

        m_colliderVertices = null;
        m_colliderTriangles = null;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (OnSectionTriggerEnter != null)
        {
            OnSectionTriggerEnter(SectionIndex, other.gameObject);
        }
    }
}
