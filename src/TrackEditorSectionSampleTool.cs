/*
 * Samples a replacement stretch of track between LeftmostSection and EndPoint by dragging the last
 * spline point with the brush, taking start and end directions from BackgroundSpline. When entered
 * as the first tool in its group, it seeds a point 40 units ahead of the left section's first
 * point; otherwise it resumes from the current last two points. Moving the brush drags the last
 * point, and pointing at EndPoint snaps the point onto EndPoint. Adding a point at EndPoint, or
 * finalizing once more than two curves exist, leaves the tool.
 */
using UnityEngine;

public class TrackEditorSectionSampleTool : TrackEditorSplineSampleTool
{
	private bool m_finalized = false;

	public TrackEditorSectionSampleTool()
	:	base()
	{
	}

	public TrackEditorSelectable EndPoint
	{
		get;
		set;
	}

	public Bezier BackgroundSpline
	{
		get;
		set;
	}

	public TrackEditorSplineSection LeftmostSection
	{
		get;
		set;
	}

	public TrackEditorSplineSection RightmostSection
	{
		get;
		set;
	}

	protected override Vector3 GetStartupPosition()
	{
		return m_gridPlaneOrigin;
	}

	protected override Quaternion GetStartupRotation()
	{
		return Quaternion.LookRotation(m_gridPlaneDir, m_gridPlaneNormal);
	}

	protected override void DoOnEnter(bool isStartupTool, bool isFirstToolWithinGroup)
	{
		m_usedefaultStartLine = false;
		base.DoOnEnter(isStartupTool, isFirstToolWithinGroup);

		if (isFirstToolWithinGroup)
		{
			int pointIdx = (LeftmostSection.FirstPoint as TrackEditorSplinePoint).PointIndex;
			// Direction comes from BackgroundSpline at the left point's index, converted to world
			// space: it is the segment from the previous control point, or the segment from index
			// 0 to 1 when the index is 0.
			Vector3 dir = pointIdx > 0 ?
					TrackSpline.transform.TransformDirection(BackgroundSpline.GetControlPoint(pointIdx) - BackgroundSpline.GetControlPoint(pointIdx - 1)).normalized :
					TrackSpline.transform.TransformDirection(BackgroundSpline.GetControlPoint(pointIdx + 1) - BackgroundSpline.GetControlPoint(pointIdx)).normalized;
			AddPoint(LeftmostSection.FirstPoint.transform.position + dir * 40, true);
			TrackSpline.TrackManager.RefreshSpline(TrackSpline.BezierSpline, false);
			BrushPosition = TrackSpline.LastPoint.transform.position;
		}
		else
		{
			m_prevPoint = TrackSpline.PrevPoint.transform.position;
			m_prevPaintPosition = TrackSpline.LastPoint.transform.position;
			m_hasInitialPoint = true;
			BrushPosition = TrackSpline.LastPoint.transform.position;
		}

		// Places the mouse cursor at the brush's screen position so the brush and the cursor start
		// together.
		Vector3 pos3d = Camera.Camera.WorldToScreenPoint(BrushPosition);
		ProMouse.Instance.SetCursorPosition((int)pos3d.x, (int)pos3d.y);
		m_gridPlaneOrigin = BrushPosition;
		Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
	}

	protected override void DoOnLeave()
	{
		base.DoOnLeave();
	}

	protected override void UpdateMoving()
	{
		Vector3 brushPos = GetSnappedPos(BrushPosition);
		Vector3 localDelta = brushPos - m_prevPaintPosition;
		// Only moves longer than one unit (squared length above 1) are applied; smaller deltas
		// keep accumulating against m_prevPaintPosition.
		if (localDelta.sqrMagnitude > 1.0f)
		{
			TrackEditorSelectable endpoint = TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1];
			if (IsPointingAtSplinePoint(EndPoint))
			{
				FinalizeSection();
			}
			else
			{
				TrackSpline.PrevPoint.ShowDirection = true;
				TrackSpline.PrevPoint.ShowTransversal = true;
				(endpoint as TrackEditorSplinePoint).MoveForSampling(localDelta, m_snapToGrid, Vector3.zero, m_gridPlaneNormal);
				// After a snap to EndPoint the point is not where the brush was, so the next
				// reference position is taken from the point itself.
				if (m_finalized)
				{
					m_finalized = false;
					brushPos = endpoint.transform.position;
				}
			}
			m_prevPaintPosition = brushPos;
		}
	}

	protected override void OnAddPoint(Rewired.InputActionEventData inputData)
	{
		if (Suspended)
			return;

		m_snapToStartPlane = false;
		m_numPointsToTwist = 1;

		int lastPointIdx = TrackSpline.BezierSpline.ControlPointCount - 1;

		RefreshGridParameters(TrackSpline.BezierSpline.GetControlPoint(lastPointIdx), TrackSpline.BezierSpline.GetControlPoint(lastPointIdx - 1), TrackSpline.PrevPoint.Normal);

		Vector3 currentPos = BrushPosition;

		if (IsPointingAtSplinePoint(EndPoint))
		{
			ExitTool();
		}
		else if (!IsOverlappingPoint(TrackSpline.BezierSpline.GetControlPoint(lastPointIdx), EndPoint))
		{
			RefreshCamera(TrackSpline.LastPoint);
			AddPoint(currentPos);
		}
	}

	protected override void OnUndo(Rewired.InputActionEventData inputData)
	{
		// Undo is refused at four curves or fewer.
		if (TrackSpline.CurveCount > 4)
		{
			base.OnUndo(inputData);
		}
	}

	protected override void OnFinalize(Rewired.InputActionEventData inputData)
	{
		if (Suspended)
			return;

		if (TrackSpline.CurveCount > 2)
		{
			FinalizeSection();
			ExitTool();
		}
	}

	private void FinalizeSection()
	{
		TrackSpline.PrevPoint.ShowDirection = false;
		TrackSpline.PrevPoint.ShowTransversal = false;
		int pointIdx = (EndPoint as TrackEditorSplinePoint).PointIndex;
		// EndPoint's direction is the BackgroundSpline segment from its index to the next index,
		// and the last point is moved onto EndPoint with that direction reversed.
		Vector3 dir = BackgroundSpline.GetControlPoint(pointIdx + 1) - BackgroundSpline.GetControlPoint(pointIdx);
		Vector3 brushPos = TrackSpline.LastPoint.transform.position;
		TrackSpline.LastPoint.MoveForSampling(EndPoint.transform.position - brushPos, m_snapToGrid, -dir.normalized, m_gridPlaneNormal);
		m_finalized = true;
	}
}
