using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Angle and path queries on vectors.
    /// </summary>
    public static class VectorHelper
    {
        /// <summary>
        /// The angle in degrees that turns from onto to about axis, both seen in the plane
        /// perpendicular to axis: positive clockwise when looking down the axis, as the engine
        /// turns about it, from -180 to 180.
        /// </summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            Vector3 fromOnPlane = Vector3.ProjectOnPlane(from, axis);
            Vector3 toOnPlane = Vector3.ProjectOnPlane(to, axis);
            float angle = Vector3.Angle(fromOnPlane, toOnPlane);
            return Vector3.Dot(Vector3.Cross(fromOnPlane, toOnPlane), axis) < 0f ? -angle : angle;
        }

        /// <summary>
        /// A smooth path through the points: a Catmull-Rom curve sampled a few times between each
        /// two of them, starting on the first point and ending on the last.
        /// </summary>
        public static Vector3[] SmoothPath(Vector3[] points)
        {
            if (points.Length < 2)
            {
                return (Vector3[])points.Clone();
            }

            const int samplesPerSegment = 8;
            Vector3[] path = new Vector3[(points.Length - 1) * samplesPerSegment + 1];
            for (int segment = 0; segment < points.Length - 1; ++segment)
            {
                // The ends are repeated, so the curve leaves the first point and reaches the last one
                // heading along their segments.
                Vector3 p0 = points[Mathf.Max(segment - 1, 0)];
                Vector3 p1 = points[segment];
                Vector3 p2 = points[segment + 1];
                Vector3 p3 = points[Mathf.Min(segment + 2, points.Length - 1)];
                for (int sample = 0; sample < samplesPerSegment; ++sample)
                {
                    float t = (float)sample / samplesPerSegment;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    path[segment * samplesPerSegment + sample] = 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
                }
            }
            path[path.Length - 1] = points[points.Length - 1];
            return path;
        }

        /// <summary>
        /// The point at the fraction t (0..1) of the path's length, going along its segments.
        /// </summary>
        public static Vector3 Interpolate(Vector3[] path, float t)
        {
            if (path.Length == 1)
            {
                return path[0];
            }

            float length = 0f;
            for (int i = 1; i < path.Length; ++i)
            {
                length += Vector3.Distance(path[i - 1], path[i]);
            }

            float remaining = Mathf.Clamp01(t) * length;
            for (int i = 1; i < path.Length; ++i)
            {
                float segment = Vector3.Distance(path[i - 1], path[i]);
                if (remaining <= segment && segment > 0f)
                {
                    return Vector3.Lerp(path[i - 1], path[i], remaining / segment);
                }
                remaining -= segment;
            }
            return path[path.Length - 1];
        }
    }
}
