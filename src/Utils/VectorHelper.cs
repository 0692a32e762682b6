// SKELETON: to be written for real.
using System;
using UnityEngine;

namespace Utils
{
    public static class VectorHelper
    {
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) { throw new NotImplementedException(); }
    }
}
