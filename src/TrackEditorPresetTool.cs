/*
 * Lets the user extend the track by picking presets from a browser that opens on entry and closes
 * on leave. Appending a preset only raises m_pendingAddPoint. The next DoUpdate then appends a
 * point 10 units ahead of the last one plus a helper point, and flags the last two sections as
 * previews; DoOnLeave clears those flags again. Undo removes two sections at a time. The tool
 * finishes when the spline loops or, in sub-spline mode, when the last point comes near EndPoint.
 * Roll twisting of the selected items runs on each update while m_isTwisting is set.
 */
using UnityEngine;
using System;

public class TrackEditorPresetTool : TrackEditorTool
{
	private bool		m_pendingAddPoint = false;
	private	bool		m_isTwisting = false;
	/// <summary>
	/// Degrees of roll applied to each selected item on every update while twisting; the twist
	/// handlers set it to -2 or +2.
	/// </summary>
	private float 		m_twistAngleStep;
	private	float		m_twistAngle = 0;
	protected int		m_numPointsToTwist = 1;

	public TrackEditorPresetTool()
	:	base()
	{
	}

	public TrackEditorSelectable EndPoint
	{
		get;
		set;
	}

	public bool UseSubSpline
	{
		get;
		set;
	}

	protected override void RegisterInputs()
	{
		base.RegisterInputs();
	}

	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
	}

	protected override String GetToolName() { return "PresetTool"; }

	protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
	{
		base.DoOnEnter(firstTool, isFirstToolWithinGroup);
		// On entry the browser gets the preview and append callbacks; on leave it is toggled off
		// with those callbacks null and only OnUndo kept.
		Canvas.TogglePresetBrowser(	true, this, TrackSpline, null, null,
									OnPreviewPresetFromBrowser,
									OnAppendPresetFromBrowser,
									OnUndo, EndPoint, UseSubSpline);
		Canvas.SetupPresetBrowserInputs();
		// Decoration stays suspended until DoOnLeave resumes it.
		TrackEditor.Decorator.SuspendDecoration();
	}

	protected override void DoOnLeave()
	{
		base.DoOnLeave();
		m_gridPlaneOrigin = TrackSpline.PrevPoint.transform.position;
		Canvas.TogglePresetBrowser(	false, this, TrackSpline, null, null, null, null, OnUndo, EndPoint, UseSubSpline);
		Canvas.ResetPresetBrowserInputs();
		(TrackSpline.Sections[TrackSpline.Sections.Count - 1] as TrackEditorSplineSection).Preview = false;
		(TrackSpline.Sections[TrackSpline.Sections.Count - 2] as TrackEditorSplineSection).Preview = false;
		TrackEditor.Decorator.ResumeDecoration();
	}

	protected override void DoUpdate()
	{
		if (m_pendingAddPoint)
		{
			AddPoint();
			m_pendingAddPoint = false;
			(TrackSpline.Sections[TrackSpline.Sections.Count - 1] as TrackEditorSplineSection).Preview = true;
			(TrackSpline.Sections[TrackSpline.Sections.Count - 2] as TrackEditorSplineSection).Preview = true;
		}

		if (m_isTwisting)
		{
			UpdateTwisting();
		}
	}

	private void UpdateTwisting()
	{
		if (m_isTwisting)
		{
			foreach(TrackEditorSelectable item in SelectedItems)
			{
				item.Rotate(m_twistAngleStep, TrackEditorSelectable.ERotationAxis.Roll, true);
			}
		}
	}

	private void AddPoint()
	{
		m_twistAngle = 0;
		m_numPointsToTwist = 1;

		// The newest control point is the last one in BezierSpline, and the new point is placed 10
		// units along that point's normalized direction.
		int lastPointIdx = TrackSpline.BezierSpline.ControlPointCount - 1;

		RefreshGridParameters(TrackSpline.BezierSpline.GetControlPoint(lastPointIdx), TrackSpline.BezierSpline.GetControlPoint(lastPointIdx - 1), TrackSpline.LastPoint.Normal);

		RefreshCamera(TrackSpline.LastPoint);

		TrackSpline.LastPoint.RefreshRenderPointsAround(false, true, false);

		AddPoint(TrackSpline.BezierSpline.GetControlPoint(lastPointIdx)
				+ TrackSpline.LastPoint.Direction.normalized * 10, true);
	}

	protected void RefreshGridParameters(Vector3 point, Vector3 prevPoint, Vector3 prevNormal)
	{
		m_gridPlaneOrigin = point;
	}

	protected void AddPoint(Vector3 currentPos, bool force = false)
	{
		// Marker handling only runs once a curve exists: the direction and transversal markers
		// move from the previous point to the last one, and the last control point's move is ended
		// before the new point is appended.
		if (TrackSpline.CurveCount > 0)
		{
			TrackSpline.PrevPoint.ShowDirection = false;
			TrackSpline.PrevPoint.ShowTransversal = false;
			TrackSpline.LastPoint.ShowDirection = true;
			TrackSpline.LastPoint.ShowTransversal = true;
			TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1].StopMove();
		}

		TrackSpline.AppendPoint(currentPos);
		TrackSpline.InsertSectionHelperPoint(TrackSpline.Sections.Count - 1);
	}

	private void OnPreviewPresetFromBrowser(TrackEditorPreset preset)
	{
		m_twistAngle = 0;
		// Integer division, so a preset of 5 curves gives 2 points to twist.
		m_numPointsToTwist = preset.Bezier.CurveCount / 2;
	}

	private void OnAppendPresetFromBrowser(TrackEditorPreset preset)
	{
		m_pendingAddPoint = true;
		if (TrackSpline.Loop)
		{
			IsDone = true;
		}
		else if (UseSubSpline)
		{
			float endpointActivationDistance = 20;
			Vector3 point = TrackSpline.LastPoint.transform.position;
			// Compares squared distances, so the threshold is 20 units (400 squared).
			if ((EndPoint.transform.position-point).sqrMagnitude < endpointActivationDistance*endpointActivationDistance)
			{
				IsDone = true;
			}
		}
	}

	protected virtual void OnUndo()
	{
		// Nothing is undone at two curves or fewer. Above that, two sections are removed per undo,
		// and the grid origin and camera then move back to the new previous point.
		if (TrackSpline.CurveCount > 2)
		{
			TrackSpline.PrevPoint.ShowDirection = false;
			TrackSpline.PrevPoint.ShowTransversal = false;
			TrackSpline.RemoveLastSection();
			TrackSpline.RemoveLastSection();
			if (TrackSpline.PrevPoint.PointIndex > 0)
			{
				TrackSpline.PrevPoint.ShowDirection = true;
				TrackSpline.PrevPoint.ShowTransversal = true;
			}
			int pointIdx = TrackSpline.PrevPoint.PointIndex;
			Vector3 point = TrackSpline.BezierSpline.GetControlPoint(pointIdx);
			m_gridPlaneOrigin = point;

			RefreshCamera(TrackSpline.PrevPoint);

			// Rotates the last point's normal onto the previous point's normal, then refreshes the
			// last helper point.
			TrackSpline.RotateNormal(TrackSpline.LastPoint.PointIndex, Quaternion.FromToRotation(TrackSpline.LastPoint.Normal, TrackSpline.PrevPoint.Normal));
            TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex, false);
			m_twistAngle = 0;
		}
	}

	private void OnStartTwistLeft(Rewired.InputActionEventData inputData)
	{
		m_isTwisting = true;
		m_twistAngleStep = -2;
	}

	private void OnStartTwistRight(Rewired.InputActionEventData inputData)
	{
		m_isTwisting = true;
		m_twistAngleStep = 2;
	}

	private void OnStopTwist(Rewired.InputActionEventData inputData)
	{
		m_isTwisting = false;
	}
}
