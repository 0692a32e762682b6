/*
 * Collects up to ten sections from startSectionIndex onward whose signed horizontal bend is small,
 * and holds when the list ends up non-empty. Each section's bend is the angle between its start
 * and end tangent handles, projected on the horizontal plane and damped for long sections. The
 * bends add up to a running total. Once that total reaches m_maxTrackAngle the scan stops, and the
 * most recently kept sections are removed until the total is back under the limit.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackDecorationCondition_IsStraightLine : ITrackDecorationCondition {
    [SerializeField, Tooltip("The minimum angle value to search for on the spline")]
    private float m_maxTrackAngle = 15.0f;

    const float m_angleOverLengthRatio = 0.35f;     // 1 degree reduction allowed for every 35cm
    const int m_maxNumSectionForward = 10;          // Max section to check ahead of time (so we stay more or less on the same road)


    // ITrackDecorationCondition implementation
    public override bool Evaluate(Track track, int startSectionIndex, ref List<TrackSection> sections)
    {
        bool hasStraightLine = false;
        float totalDistance = 0;
        float totalAngle = 0;
        List<float> angles = new List<float>();

        int startSection = startSectionIndex;

        for (int checkAheadSection = 0; checkAheadSection < m_maxNumSectionForward; checkAheadSection++)
        {
            // A section's first control point sits at section index × (points per curve − 1); with
            // four points per curve, section 2 starts at point 6, which is also the end of section
            // 1.
            Vector3 beginningAnchor = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1));
            Vector3 beginningControl = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1) + 1) - beginningAnchor;

            Vector3 endAnchor = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection + 1) * (track.TrackSpline.ControlPointsPerCurveCount - 1));
            // The handle just before the end anchor, taken relative to that anchor; it is negated
            // below so both handles point along the direction of travel.
            Vector3 endControl = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection + 1) * (track.TrackSpline.ControlPointsPerCurveCount - 1) - 1) - endAnchor;

            float distance = track.TrackSpline.GetCurvePointsDistance(startSection + checkAheadSection);
            totalDistance += distance;

            float angle = Vector3.Angle(Vector3.ProjectOnPlane(beginningControl, Vector3.up), Vector3.ProjectOnPlane(-endControl, Vector3.up)) * Mathf.Sign(Vector3.Cross(-endControl, beginningControl).y);
            // Damping factor min(1, |angle| / distance × 0.35): a 10° bend over 100 units becomes
            // 10 × 0.035 = 0.35°, while a 10° bend over 2 units keeps its full 10°.
            angle = angle * Mathf.Min(1.0f, Mathf.Abs(angle) / distance * m_angleOverLengthRatio);
            totalAngle += angle;

            // A section bending past the limit is not kept, but its angle still counts toward the
            // total.
            if (Mathf.Abs(angle) < m_maxTrackAngle)
            {
                sections.Add(track.Sections[track.ComputeSectionIndex(startSection + checkAheadSection)]);
                angles.Add(angle);
            }
            if (Mathf.Abs(totalAngle) >= m_maxTrackAngle)
            {
                break;
            }
        }


        // remove extra if we went over with this bit of path
        if (Mathf.Abs(totalAngle) >= m_maxTrackAngle)
        {
            // Pops the last kept section and subtracts its angle. The angles.Count guard stops the
            // loop before it removes entries the caller placed in the list earlier.
            while (Mathf.Abs(totalAngle) >= m_maxTrackAngle && sections.Count > 0 && angles.Count > 0)
            {
                totalAngle -= angles[angles.Count - 1];
                sections.RemoveAt(sections.Count - 1);
                angles.RemoveAt(angles.Count - 1);
            }

        }

        if (sections.Count > 0)
        {
            hasStraightLine = true;
        }


        return hasStraightLine;
    }
}
