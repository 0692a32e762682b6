using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Angle queries on vectors.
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
    }
}
