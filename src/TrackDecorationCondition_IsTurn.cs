/*
 * Walks forward from startSectionIndex, summing a signed, length-damped bend angle for each
 * section, measured in the plane of the spline normal. It holds once the running total reaches
 * m_minTrackAngle in the allowed direction, and then appends every section from the start through
 * the current one. From the second section on, the walk stops without success when the new bend's
 * sign does not match the configured direction, when it is under a quarter of the total so far, or
 * when the total is still under a quarter of the minimum. It also ends once 200 units have been
 * covered.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackDecorationCondition_IsTurn : ITrackDecorationCondition {

	enum EDirection
	{
		/// <summary>
		/// Accepts a turn of either sign.
		/// </summary>
		Both,
		Left,
		Right
	}
	
	/// <summary>
	/// The direction of the turn
	/// </summary>
	[SerializeField, Tooltip("The direction of the turn")]
	private EDirection m_direction;
	
	[SerializeField, Tooltip("The minimum angle value to search for on the spline")]
	private float	m_minTrackAngle = 45.0f;

    const float m_angleOverLengthRatio = 0.35f;     // 1 degree reduction allowed for every 35cm
	const int	    m_minNumSectionForward = 1;

	const float		m_maxDistanceForward = 200.0f;
	
	public override bool Evaluate(Track track, int startSectionIndex, ref List<TrackSection> sections)
    {
        bool success = false;
		float totalDistance = 0;
		float totalAngle = 0;
		int startSection = startSectionIndex;

		for (int checkAheadSection = 0; totalDistance < m_maxDistanceForward || checkAheadSection < m_minNumSectionForward; checkAheadSection++)
		{
			Vector3 beginningAnchor = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1));
			Vector3 beginningControl = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1) + 1) - beginningAnchor;
			Vector3 beginningNormal = track.TrackSpline.GetNormal(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1));

			Vector3 endAnchor = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection + 1) * (track.TrackSpline.ControlPointsPerCurveCount - 1));
			Vector3 endControl = track.TrackSpline.GetControlPoint(track.ComputeSectionIndex(startSection + checkAheadSection + 1) * (track.TrackSpline.ControlPointsPerCurveCount - 1) - 1) - endAnchor;
			Vector3 endNormal = track.TrackSpline.GetNormal(track.ComputeSectionIndex(startSection + checkAheadSection + 1) * (track.TrackSpline.ControlPointsPerCurveCount - 1));
			
			// The spline normal sampled with parameter 0.5 for this section; the bend is measured
			// in the plane perpendicular to it.
			Vector3 normal = track.TrackSpline.GetNormal(track.ComputeSectionIndex(startSection + checkAheadSection) * (track.TrackSpline.ControlPointsPerCurveCount - 1), 0.5f);

                float distance = track.TrackSpline.GetCurvePointsDistance(startSection + checkAheadSection);
			totalDistance += distance;

			// The sign comes from the cross product against the track's own normal rather than the
			// world up axis, so a positive angle is a left turn relative to the track surface.
			float angle = Vector3.Angle(Vector3.ProjectOnPlane(beginningControl, normal), Vector3.ProjectOnPlane(-endControl, normal)) * Mathf.Sign(Vector3.Dot(Vector3.Cross(-endControl, beginningControl), normal));

			// handle 180 anything
			if (Mathf.Abs(angle) == 180.0f)
			{
				// When the projected handles point in opposite directions their cross product is
				// zero and Mathf.Sign(0) gives 1, so the sign is taken from the chord against the
				// start handle instead.
				angle = 180.0f * Mathf.Sign(Vector3.Cross(endAnchor - beginningAnchor, beginningControl).y);
			}

			// gradual reduction
			angle = angle * Mathf.Min(1.0f, Mathf.Abs(angle) / distance * m_angleOverLengthRatio);
			
                bool turningLeft = angle > 0;
			// With a 45° minimum, a first bend of 10° stops the walk at the next section because
			// 10 < 11.25. A next bend of 2° after a total of 20° also stops it, because 2 / 20 =
			// 0.1 < 0.25.
			if (checkAheadSection >= m_minNumSectionForward && ((turningLeft && m_direction == EDirection.Right) || (!turningLeft && m_direction == EDirection.Left) || (totalAngle != 0 && Mathf.Abs(angle/totalAngle) < 0.25f) || Mathf.Abs(totalAngle) < m_minTrackAngle * 0.25f))
			{				// to keep it local that way (zigzag that continues on the other direction will not end up in the same track decoration than sharp zig zag)
				break;
			}

			// Added only after the stop test, so a rejected bend never enters the total.
			totalAngle += angle;

			turningLeft = totalAngle > 0;
			if ((turningLeft && m_direction == EDirection.Left) || (!turningLeft && m_direction == EDirection.Right) || m_direction == EDirection.Both)
			{
				if (Mathf.Abs(totalAngle) >= m_minTrackAngle)
				{
					// Appends every section examined, including the first, through
					// ComputeSectionIndex.
					for (int i = 0; i <= checkAheadSection; i++)
					{
						sections.Add(track.Sections[track.ComputeSectionIndex(startSection + i)]);
					}

                    success = true;
					
					break;
				}
				
			}
		
		}
		
        return success;
	}
}
