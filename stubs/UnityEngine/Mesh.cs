// Stand-in for UnityEngine.Mesh (the engine can't be had here): keeps copies of its arrays, as the
// engine does, and computes its bounds and normals.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];
        private Bounds m_bounds;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_uv.Clone(); }
            set { m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        // Indices that point past the vertices are refused, as the engine does.
        public int[] triangles
        {
            get { return (int[])m_triangles.Clone(); }
            set
            {
                int[] indices = value ?? new int[0];
                foreach (int index in indices)
                {
                    if (index < 0 || index >= m_vertices.Length)
                    {
                        Debug.LogError("Mesh.triangles is out of bounds. The supplied triangle array references vertices that don't exist.");
                        return;
                    }
                }
                // Accepted triangles leave the bounds as they were in this stub, whereas the
                // engine recalculates the bounding volume whenever triangles are assigned; here
                // the bounds change only through the vertices setter, RecalculateBounds, Clear or
                // the bounds setter.
                m_triangles = (int[])indices.Clone();
            }
        }

        public int vertexCount
        {
            get { return m_vertices.Length; }
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_triangles = new int[0];
            m_bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds();
                return;
            }
            Bounds bounds = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in m_vertices)
                bounds.Encapsulate(vertex);
            m_bounds = bounds;
        }

        // Each vertex gets the normalized sum of the area-weighted normals of the triangles using it.
        public void RecalculateNormals()
        {
            Vector3[] normals = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 normal = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                normals[a] += normal;
                normals[b] += normal;
                normals[c] += normal;
            }
            for (int i = 0; i < normals.Length; ++i)
                normals[i] = normals[i].normalized;
            m_normals = normals;
        }
    }
}
