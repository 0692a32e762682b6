using UnityEngine;

/// <summary>
/// Vertex, index and UV buffers shared by the meshes that rebuild often; each buffer has exactly
/// the length asked for, and freeing null is allowed. Main thread only.
/// </summary>
public class GeometryDataPool
{
    private ArrayPool<Vector3> m_vertexBuffers = new ArrayPool<Vector3>();
    private ArrayPool<int> m_indexBuffers = new ArrayPool<int>();
    private ArrayPool<Vector2> m_uvBuffers = new ArrayPool<Vector2>();

    public Vector3[] GetVertexBuffer(int length) { return m_vertexBuffers.GetOrCreateArray(length); }
    public int[] GetIndexBuffer(int length) { return m_indexBuffers.GetOrCreateArray(length); }
    public Vector2[] GetUVBuffer(int length) { return m_uvBuffers.GetOrCreateArray(length); }

    public void FreeVertexBuffer(Vector3[] buffer) { m_vertexBuffers.FreeArray(buffer); }
    public void FreeIndexBuffer(int[] buffer) { m_indexBuffers.FreeArray(buffer); }
    public void FreeUVBuffer(Vector2[] buffer) { m_uvBuffers.FreeArray(buffer); }
}
