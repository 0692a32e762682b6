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
    }
}
