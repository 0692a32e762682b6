// SKELETON: to be written for real.
using System;
using UnityEngine;

public partial class TrackPreview
{
    private void ComputeRelativeBounds(Transform refTransform, ref Vector3 min, ref Vector3 max, ref Vector3 center, bool a, bool b) { throw new NotImplementedException(); }
    private void ComputeScreenBounds(ref Vector2 min, ref Vector2 max, ref Vector2 landmark) { throw new NotImplementedException(); }
}
