using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Geometry queries on the engine's maths types.
    /// </summary>
    public static class GeomHelper
    {
        /// <summary>
        /// The points where the lines of two rays pass closest to each other; false when the rays
        /// are parallel.
        /// </summary>
        public static bool ComputeClosestPointsOnTwoRays(out Vector3 closestPointOnFirst, out Vector3 closestPointOnSecond, Ray first, Ray second)
        {
            closestPointOnFirst = Vector3.zero;
            closestPointOnSecond = Vector3.zero;

            Vector3 d1 = first.direction;
            Vector3 d2 = second.direction;
            Vector3 r = first.origin - second.origin;
            float a = Vector3.Dot(d1, d1);
            float b = Vector3.Dot(d1, d2);
            float e = Vector3.Dot(d2, d2);
            float c = Vector3.Dot(d1, r);
            float f = Vector3.Dot(d2, r);
            float denominator = a * e - b * b;
            if (Mathf.Abs(denominator) < 1e-6f)
                return false;

            float s = (b * f - c * e) / denominator;
            float t = (a * f - b * c) / denominator;
            closestPointOnFirst = first.origin + d1 * s;
            closestPointOnSecond = second.origin + d2 * t;
            return true;
        }

        /// <summary>
        /// True when the triangles (a0, a1, a2) and (b0, b1, b2) touch or overlap: no axis among
        /// their normals and the cross products of their edges separates them. Pure maths, so it
        /// runs on worker threads too.
        /// </summary>
        public static bool TriangleTriangleIntersection(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
        {
            Vector3[] first = { a0, a1, a2 };
            Vector3[] second = { b0, b1, b2 };
            Vector3[] firstEdges = { a1 - a0, a2 - a1, a0 - a2 };
            Vector3[] secondEdges = { b1 - b0, b2 - b1, b0 - b2 };

            if (IsSeparatingAxis(Vector3.Cross(firstEdges[0], firstEdges[1]), first, second)
                || IsSeparatingAxis(Vector3.Cross(secondEdges[0], secondEdges[1]), first, second))
                return false;
            foreach (Vector3 firstEdge in firstEdges)
            {
                foreach (Vector3 secondEdge in secondEdges)
                {
                    if (IsSeparatingAxis(Vector3.Cross(firstEdge, secondEdge), first, second))
                        return false;
                }
            }
            return true;
        }

        private static bool IsSeparatingAxis(Vector3 axis, Vector3[] first, Vector3[] second)
        {
            if (axis.sqrMagnitude < 1e-12f)
                return false;
            float firstMin = float.MaxValue, firstMax = float.MinValue;
            float secondMin = float.MaxValue, secondMax = float.MinValue;
            for (int i = 0; i < 3; ++i)
            {
                float p = Vector3.Dot(axis, first[i]);
                firstMin = Mathf.Min(firstMin, p);
                firstMax = Mathf.Max(firstMax, p);
                float q = Vector3.Dot(axis, second[i]);
                secondMin = Mathf.Min(secondMin, q);
                secondMax = Mathf.Max(secondMax, q);
            }
            return firstMax < secondMin || secondMax < firstMin;
        }

        /// <summary>
        /// True when a world point lies inside the box collider, which is oriented, scaled and
        /// placed by its transform.
        /// </summary>
        public static bool PointInOABB(Vector3 point, BoxCollider box)
        {
            Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
            Vector3 half = box.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        /// <summary>
        /// The eight corners of the box collider in world space, written into vertices (made when
        /// it is null or too short).
        /// </summary>
        public static void BuildVerticesFromBoxCollider(BoxCollider box, ref Vector3[] vertices)
        {
            if (vertices == null || vertices.Length < 8)
                vertices = new Vector3[8];
            Vector3 half = box.size * 0.5f;
            for (int corner = 0; corner < 8; ++corner)
            {
                Vector3 offset = new Vector3((corner & 1) != 0 ? half.x : -half.x, (corner & 2) != 0 ? half.y : -half.y, (corner & 4) != 0 ? half.z : -half.z);
                vertices[corner] = box.transform.TransformPoint(box.center + offset);
            }
        }
    }
}
