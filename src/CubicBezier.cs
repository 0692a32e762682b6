/*
 * Evaluates one cubic Bézier segment of the spline held by the Bezier base class. It returns the
 * position and the tangent at a parameter t, each built from the four consecutive control points
 * that start at startIndex.
 */
using UnityEngine;

public class CubicBezier : Bezier
{
    CubicBezier()
    {
        ControlPointsPerCurveCount = 4;
    }

    public override Vector3 GetPoint (int startIndex, float t)
    {
        // t is clamped to 0–1, so t = 1.4 gives the segment's end point, which is the fourth
        // control point.
        t = Mathf.Clamp01(t);
        float oneMinusT = 1f - t;
        return
            oneMinusT * oneMinusT * oneMinusT * GetControlPoint(startIndex) +
            3f * oneMinusT * oneMinusT * t * GetControlPoint(startIndex + 1) +
            3f * oneMinusT * t * t * GetControlPoint(startIndex + 2) +
            t * t * t * GetControlPoint(startIndex + 3);
    }

    public override Vector3 GetFirstDerivative (int startIndex, float t)
    {
        t = Mathf.Clamp01(t);
        float oneMinusT = 1f - t;
        // Each term weights the difference of neighbouring control points, so at t = 0 the result
        // is 3·(P1 − P0).
        return
            3f * oneMinusT * oneMinusT * (GetControlPoint(startIndex + 1) - GetControlPoint(startIndex)) +
            6f * oneMinusT * t * (GetControlPoint(startIndex + 2) - GetControlPoint(startIndex + 1)) +
            3f * t * t * (GetControlPoint(startIndex + 3) - GetControlPoint(startIndex + 2));
    }
}
