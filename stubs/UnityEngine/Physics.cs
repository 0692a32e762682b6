// Stand-in for UnityEngine.Physics (the engine can't be had here): the layer collision matrix as
// state, and scene queries against the box, sphere and mesh colliders of active objects, in world
// space through their transforms: Raycast/RaycastAll (a ray starting inside a box or sphere doesn't
// hit it, and mesh triangles are hit from their front side only, as the engine does) and CheckBox.
// Layer masks filter queries; the ignored layer pairs are for collisions only, so queries don't read
// them. There are no rigid bodies.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<int> s_ignoredLayerPairs = new HashSet<int>();

        private static int LayerPair(int layer1, int layer2)
        {
            return Mathf.Min(layer1, layer2) * 32 + Mathf.Max(layer1, layer2);
        }

        /// <summary>
        /// Layers outside 0 to 31 are accepted without a check here, unlike the engine, which
        /// rejects them. The smaller * 32 + larger key is distinct only inside that range: layers 0
        /// and 33 give key 33, the same key as layers 1 and 1.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
                s_ignoredLayerPairs.Add(LayerPair(layer1, layer2));
            else
                s_ignoredLayerPairs.Remove(LayerPair(layer1, layer2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return s_ignoredLayerPairs.Contains(LayerPair(layer1, layer2));
        }

        //--------------------------------------------------------------------------------------------------------------
        #region Queries

        // The nearest hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            foreach (RaycastHit hit in RaycastAll(ray, maxDistance, layerMask))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 direction = ray.direction.normalized;
            foreach (Collider collider in Colliders(layerMask))
            {
                float distance;
                Vector3 normal;
                if (Intersect(collider, ray.origin, direction, out distance, out normal) && distance <= maxDistance)
                {
                    RaycastHit hit = new RaycastHit();
                    hit.m_Collider = collider;
                    hit.distance = distance;
                    hit.point = ray.origin + direction * distance;
                    hit.normal = normal;
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        // Whether the box (center and half sizes in world space, turned by orientation) overlaps a
        // collider.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layermask = DefaultRaycastLayers)
        {
            if (orientation.x == 0.0f && orientation.y == 0.0f && orientation.z == 0.0f && orientation.w == 0.0f)
                orientation = Quaternion.identity;
            Shape box = Shape.Box(center, orientation * new Vector3(halfExtents.x, 0.0f, 0.0f), orientation * new Vector3(0.0f, halfExtents.y, 0.0f), orientation * new Vector3(0.0f, 0.0f, halfExtents.z));
            foreach (Collider collider in Colliders(layermask))
            {
                if (Overlaps(collider, box))
                    return true;
            }
            return false;
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Colliders

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0)
                    yield return collider;
            }
        }

        private static bool Intersect(Collider collider, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0.0f;
            normal = Vector3.zero;
            Transform transform = collider.transform;
            if (collider is BoxCollider)
            {
                BoxCollider box = (BoxCollider)collider;
                return IntersectBox(BoxAxes(transform, box.center, box.size), origin, direction, out distance, out normal);
            }
            if (collider is SphereCollider)
            {
                SphereCollider sphere = (SphereCollider)collider;
                Vector3 center = transform.TransformPoint(sphere.center);
                float radius = sphere.radius * MaxAbs(transform.lossyScale);
                Vector3 toCenter = center - origin;
                if (toCenter.sqrMagnitude <= radius * radius)
                    return false;
                float along = Vector3.Dot(toCenter, direction);
                float squaredGap = toCenter.sqrMagnitude - along * along;
                if (along < 0.0f || squaredGap > radius * radius)
                    return false;
                distance = along - (float)System.Math.Sqrt(radius * radius - squaredGap);
                normal = (origin + direction * distance - center).normalized;
                return true;
            }
            if (collider is MeshCollider)
            {
                Mesh mesh = ((MeshCollider)collider).sharedMesh;
                if (mesh == null || mesh.vertices == null || mesh.triangles == null)
                    return false;
                Bounds local = mesh.bounds;
                float boundsDistance;
                Vector3 boundsNormal;
                Vector3 inflated = local.size + Vector3.one * 0.01f;
                Matrix4x4 bounds = BoxAxes(transform, local.center, inflated);
                if (!Inside(bounds, origin) && !IntersectBox(bounds, origin, direction, out boundsDistance, out boundsNormal))
                    return false;
                Vector3[] vertices = WorldVertices(transform, mesh);
                int[] triangles = mesh.triangles;
                bool found = false;
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Vector3 a = vertices[triangles[i]];
                    Vector3 b = vertices[triangles[i + 1]];
                    Vector3 c = vertices[triangles[i + 2]];
                    float t;
                    if (IntersectTriangle(a, b, c, origin, direction, out t) && (!found || t < distance))
                    {
                        distance = t;
                        normal = Vector3.Cross(b - a, c - a).normalized;
                        found = true;
                    }
                }
                return found;
            }
            // Only box, sphere and mesh colliders are tested. Any other kind of collider, such as
            // a capsule or terrain collider, is never hit here, unlike the engine.
            return false;
        }

        private static bool Overlaps(Collider collider, Shape box)
        {
            Transform transform = collider.transform;
            if (collider is BoxCollider)
            {
                BoxCollider other = (BoxCollider)collider;
                Matrix4x4 axes = BoxAxes(transform, other.center, other.size);
                return Shape.Box(axes.GetColumn(3), axes.GetColumn(0), axes.GetColumn(1), axes.GetColumn(2)).Overlaps(box);
            }
            if (collider is SphereCollider)
            {
                SphereCollider sphere = (SphereCollider)collider;
                Vector3 center = transform.TransformPoint(sphere.center);
                float radius = sphere.radius * MaxAbs(transform.lossyScale);
                return (box.ClosestPoint(center) - center).sqrMagnitude <= radius * radius;
            }
            if (collider is MeshCollider)
            {
                Mesh mesh = ((MeshCollider)collider).sharedMesh;
                if (mesh == null || mesh.vertices == null || mesh.triangles == null)
                    return false;
                Vector3[] vertices = WorldVertices(transform, mesh);
                int[] triangles = mesh.triangles;
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Shape triangle = Shape.Triangle(vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
                    if (triangle.Overlaps(box))
                        return true;
                }
            }
            // As in Intersect, only box, sphere and mesh colliders can overlap the box. Other
            // kinds of collider never count here, unlike the engine.
            return false;
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        #region Geometry

        // Columns 0 to 2: the box's half sizes along its local axes, in world space; column 3: its center.
        private static Matrix4x4 BoxAxes(Transform transform, Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            Vector3 worldCenter = transform.TransformPoint(center);
            return new Matrix4x4(transform.TransformVector(new Vector3(half.x, 0.0f, 0.0f)), transform.TransformVector(new Vector3(0.0f, half.y, 0.0f)),
                transform.TransformVector(new Vector3(0.0f, 0.0f, half.z)), new Vector4(worldCenter.x, worldCenter.y, worldCenter.z, 1.0f));
        }

        private static Vector3[] WorldVertices(Transform transform, Mesh mesh)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;
            Vector3[] world = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; ++i)
                world[i] = toWorld.MultiplyPoint3x4(vertices[i]);
            return world;
        }

        private static bool Inside(Matrix4x4 box, Vector3 point)
        {
            Vector3 local = box.inverse.MultiplyPoint3x4(point);
            return Mathf.Abs(local.x) <= 1.0f && Mathf.Abs(local.y) <= 1.0f && Mathf.Abs(local.z) <= 1.0f;
        }

        // In the box's frame it is the cube from -1 to 1; t along the ray is the same in both frames.
        private static bool IntersectBox(Matrix4x4 box, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0.0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = box.inverse;
            Vector3 localOrigin = toLocal.MultiplyPoint3x4(origin);
            Vector3 localDirection = toLocal.MultiplyVector(direction);
            float[] o = { localOrigin.x, localOrigin.y, localOrigin.z };
            float[] d = { localDirection.x, localDirection.y, localDirection.z };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0.0f;
            for (int axis = 0; axis < 3; ++axis)
            {
                if (Mathf.Abs(d[axis]) < 1e-12f)
                {
                    if (o[axis] < -1.0f || o[axis] > 1.0f)
                        return false;
                    continue;
                }
                float t1 = (-1.0f - o[axis]) / d[axis];
                float t2 = (1.0f - o[axis]) / d[axis];
                float sign = -1.0f;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                    sign = 1.0f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                    enterSign = sign;
                }
                exit = Mathf.Min(exit, t2);
            }
            // A ray that starts inside the box, or misses it, doesn't hit it.
            if (enterAxis < 0 || enter > exit || enter < 0.0f)
                return false;
            distance = enter;
            Vector4 column = box.GetColumn(enterAxis);
            normal = (new Vector3(column.x, column.y, column.z) * enterSign).normalized;
            return true;
        }

        // Front faces only: the side that Cross(b - a, c - a) points to.
        private static bool IntersectTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0.0f;
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            if (Vector3.Dot(Vector3.Cross(edge1, edge2), direction) >= 0.0f)
                return false;
            Vector3 p = Vector3.Cross(direction, edge2);
            float determinant = Vector3.Dot(edge1, p);
            if (Mathf.Abs(determinant) < 1e-12f)
                return false;
            float inverse = 1.0f / determinant;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, p) * inverse;
            if (u < 0.0f || u > 1.0f)
                return false;
            Vector3 q = Vector3.Cross(s, edge1);
            float v = Vector3.Dot(direction, q) * inverse;
            if (v < 0.0f || u + v > 1.0f)
                return false;
            distance = Vector3.Dot(edge2, q) * inverse;
            return distance >= 0.0f;
        }

        private static float MaxAbs(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }

        // A convex solid for the separating axis test: its corners, face normals and edge directions.
        private sealed class Shape
        {
            private Vector3[] m_vertices;
            private Vector3[] m_normals;
            private Vector3[] m_edges;
            private Vector3 m_center;
            private Vector3[] m_halfAxes;

            public static Shape Box(Vector3 center, Vector3 x, Vector3 y, Vector3 z)
            {
                Shape box = new Shape();
                box.m_center = center;
                box.m_halfAxes = new[] { x, y, z };
                box.m_vertices = new Vector3[8];
                for (int corner = 0; corner < 8; ++corner)
                    box.m_vertices[corner] = center + ((corner & 1) != 0 ? x : -x) + ((corner & 2) != 0 ? y : -y) + ((corner & 4) != 0 ? z : -z);
                box.m_normals = new[] { Vector3.Cross(y, z), Vector3.Cross(z, x), Vector3.Cross(x, y) };
                box.m_edges = new[] { x, y, z };
                return box;
            }

            public static Shape Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                Shape triangle = new Shape();
                triangle.m_vertices = new[] { a, b, c };
                triangle.m_normals = new[] { Vector3.Cross(b - a, c - a) };
                triangle.m_edges = new[] { b - a, c - b, a - c };
                return triangle;
            }

            public bool Overlaps(Shape other)
            {
                foreach (Vector3 normal in m_normals)
                {
                    if (Separates(normal, other))
                        return false;
                }
                foreach (Vector3 normal in other.m_normals)
                {
                    if (Separates(normal, other))
                        return false;
                }
                foreach (Vector3 edge in m_edges)
                {
                    foreach (Vector3 otherEdge in other.m_edges)
                    {
                        if (Separates(Vector3.Cross(edge, otherEdge), other))
                            return false;
                    }
                }
                return true;
            }

            // The point of this box nearest to the point.
            public Vector3 ClosestPoint(Vector3 point)
            {
                Vector3 result = m_center;
                foreach (Vector3 axis in m_halfAxes)
                {
                    float length = axis.magnitude;
                    if (length < 1e-12f)
                        continue;
                    float along = Vector3.Dot(point - m_center, axis / length);
                    result += axis / length * Mathf.Clamp(along, -length, length);
                }
                return result;
            }

            private bool Separates(Vector3 axis, Shape other)
            {
                if (axis.sqrMagnitude < 1e-12f)
                    return false;
                float min1, max1, min2, max2;
                Project(axis, out min1, out max1);
                other.Project(axis, out min2, out max2);
                return max1 < min2 || max2 < min1;
            }

            private void Project(Vector3 axis, out float min, out float max)
            {
                min = float.PositiveInfinity;
                max = float.NegativeInfinity;
                foreach (Vector3 vertex in m_vertices)
                {
                    float value = Vector3.Dot(vertex, axis);
                    min = Mathf.Min(min, value);
                    max = Mathf.Max(max, value);
                }
            }
        }

        #endregion
    }
}
