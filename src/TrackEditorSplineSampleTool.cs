/*
 * Lets the user lay down a track spline one point at a time. Each confirmed point is appended with
 * a helper, and the newest point then follows the brush on the grid plane until the next
 * confirmation. Reaching the first point after enough curves closes the loop. Input handlers set
 * mode flags and saved planes for start-plane snap, slope flattening, elevation and twist, and
 * DoUpdate and UpdateMoving read these every frame. Several handlers reorient the grid through
 * RefreshGridParameters and Grid.Transform. DoOnEnter creates the first point or resumes from the
 * spline's last point, and DoOnLeave resumes the decoration that entry suspended.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;

public class TrackEditorSplineSampleTool : TrackEditorBrushTool
{
	/// <summary>
	/// Set once the spline has a point to extend; it gates UpdateMoving in DoUpdate and is cleared
	/// by ExitTool.
	/// </summary>
	protected bool m_hasInitialPoint = false;
	/// <summary>
	/// Brush position at the last applied move. UpdateMoving measures each frame's delta from it,
	/// so handlers that relocate the brush or the last point reset it to avoid a jump.
	/// </summary>
	protected Vector3 m_prevPaintPosition = Vector3.zero;
	/// <summary>
	/// Position of the last appended point, used by AddPoint to reject a non-forced point closer
	/// than one grid cell.
	/// </summary>
	protected Vector3 m_prevPoint = Vector3.zero;
	/// <summary>
	/// When true and the spline is empty on entry, DoOnEnter creates the first point at
	/// GetStartupPosition.
	/// </summary>
	protected bool m_usedefaultStartLine = true;
	
	/// <summary>
	/// Forces UpdateMoving to reapply the last point even when the brush has not moved, so a
	/// flatten toggle takes effect at once.
	/// </summary>
	private bool m_isPositionDirty = false;
	
	/// <summary>
	/// While set, MoveForSampling gets Vector3.up (snap) or the computed normal (flatten) as its
	/// constraint, and ComputeCurrentPointNormal returns Vector3.up.
	/// </summary>
	protected bool m_snapToStartPlane;
	protected bool m_flattenSlope;
	
	private bool m_isTwisting;
	/// <summary>
	/// Accumulated roll in degrees, clamped to ±179 in DoUpdate and reapplied to the last point on
	/// each move; reset when a point is added or undone, and when the start plane is snapped.
	/// </summary>
	private float m_twistAngle;
	private float m_twistAngleStep;
	/// <summary>
	/// Number of newest points that share the twist; reset to 1 when a point is added.
	/// </summary>
	protected int m_numPointsToTwist = 1;
	
	private bool m_isElevating;
	/// <summary>
	/// +1 or -1, multiplied into the step and speed passed to GetTimedValue.
	/// </summary>
	private float m_elevationDir;
	
	[SerializeField, Range(0, 20), Tooltip("Elevation low precision step in meters")]
	float m_elevationLowPrecisionStep = 2f;
	[SerializeField, Range(0, 20), Tooltip("Elevation high precision speed in meters per second")]
	float m_elevationHighPrecisionSpeed = 5f;
	
	/// <summary>
	/// Grid plane saved by the snap and flatten handlers and restored when their long press is
	/// released.
	/// </summary>
	private Vector3 m_bkpGridPlaneDirection = Vector3.left;
	private Vector3 m_bkpGridPlaneNormal = Vector3.up;
	private Vector3 m_bkpGridPlaneOrigin = Vector3.zero;
	
	protected virtual Vector3 GetStartupPosition()
	{
		return new Vector3(0, m_defaultTrackHeight, 0);
	}
	
	protected virtual Quaternion GetStartupRotation()
	{
		return Quaternion.LookRotation(Vector3.forward, Vector3.up);
	}
	
	private TrackEditorSelectable.EMoveDirection m_moveDirection = TrackEditorSelectable.EMoveDirection.All2D;	
	private List<TrackEditorSelectable> m_selectablesUnderCursor = new List<TrackEditorSelectable>(4);
	
	/// <summary>
	/// Snap and flatten act on a long press and undo on a short press of their buttons; elevation
	/// runs while the button is held, between its press and release handlers.
	/// </summary>
	protected override void RegisterInputs()
	{
		base.RegisterInputs();
		RegisterButtonInput(RewiredActions.Editor_Select, InputActionEventType.ButtonJustPressed, OnAddPoint);
		RegisterButtonInput(RewiredActions.Editor_Snap, InputActionEventType.ButtonJustLongPressed, OnSnapToStartPlane);
		RegisterButtonInput(RewiredActions.Editor_Snap, InputActionEventType.ButtonLongPressJustReleased, OnUnsnapFromStartPlane);
		RegisterButtonInput(RewiredActions.Editor_FlattenSlope, InputActionEventType.ButtonJustLongPressed, OnFlattenSlope);
		RegisterButtonInput(RewiredActions.Editor_FlattenSlope, InputActionEventType.ButtonLongPressJustReleased, OnUnflattenSlope);
		RegisterButtonInput(RewiredActions.Editor_Undo, InputActionEventType.ButtonJustShortPressed, OnUndo);
		RegisterButtonInput(RewiredActions.Editor_ElevateUp, InputActionEventType.ButtonJustPressed, OnStartElevateUp);
		RegisterButtonInput(RewiredActions.Editor_ElevateUp, InputActionEventType.ButtonJustReleased, OnStopElevate);
		RegisterButtonInput(RewiredActions.Editor_ElevateDown, InputActionEventType.ButtonJustPressed, OnStartElevateDown);
		RegisterButtonInput(RewiredActions.Editor_ElevateDown, InputActionEventType.ButtonJustReleased, OnStopElevate);
	}
	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
		UnregisterButtonInput(OnAddPoint);
		UnregisterButtonInput(OnSnapToStartPlane);
		UnregisterButtonInput(OnUnsnapFromStartPlane);
		UnregisterButtonInput(OnFlattenSlope);
		UnregisterButtonInput(OnUnflattenSlope);
		UnregisterButtonInput(OnUndo);
		UnregisterButtonInput(OnStartElevateUp);
		UnregisterButtonInput(OnStartElevateDown);
		UnregisterButtonInput(OnStopElevate);
	}
	
	protected override string GetToolName()
	{
		return "SampleTool";
	}
	
	/// <summary>
	/// With no control points and the default start enabled, the first point is forced at the
	/// startup position and the cursor is warped onto the brush. Otherwise drawing resumes from the
	/// spline's last point and the grid is placed from its current plane fields.
	/// </summary>
	protected override void DoOnEnter(bool isStartupTool, bool isFirstToolWithinGroup)
	{
		base.DoOnEnter(isStartupTool, isFirstToolWithinGroup);
		
		if(m_usedefaultStartLine && TrackSpline.ControlPoints.Count == 0)
		{
			AddPoint(GetStartupPosition(), true);
	
			Vector3 pos2D = Camera.Camera.WorldToScreenPoint(BrushPosition);
			ProMouse.Instance.SetCursorPosition( (int)pos2D.x, (int)pos2D.y);
		}
		else
		{
			m_hasInitialPoint = true;
			
			m_prevPaintPosition = TrackSpline.LastPoint.transform.position;
			BrushPosition = TrackSpline.LastPoint.transform.position;
			
			Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
		}
		
		// The startup tool also centres the grid on the startup position with an upward normal and
		// moves the camera there: a flat view moves to the grid origin, and an orthogonal view
		// rotates toward it.
		if(isStartupTool)
		{
			var pos = GetStartupPosition();
			RefreshGridParameters(pos, pos, Vector3.up);
			Grid.Transform(pos, GetStartupRotation());
			
			if(Camera.ViewType == TrackEditorCamera.EViewType.Flat)
			{
				Camera.StartMoveTo(m_gridPlaneOrigin, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
				
			}
			else if(Camera.ViewType == TrackEditorCamera.EViewType.Orthogonal)
			{
				// The normal is flipped when it points up, then projected onto the plane whose
				// normal is (1, 1.5, 1); the result is the direction passed to StartRotateTo.
				Vector3 normalProjOnXZ = m_gridPlaneNormal.y > 0 ? -m_gridPlaneNormal : m_gridPlaneNormal;
				normalProjOnXZ = Vector3.ProjectOnPlane(normalProjOnXZ, new Vector3(1f, 1.5f, 1f));
				
				Camera.StartRotateTo(m_gridPlaneOrigin, normalProjOnXZ, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
			}
		}
		
		// Decoration stays suspended while the tool is active; DoOnLeave resumes it.
		TrackEditor.Decorator.SuspendDecoration();
	}
	
	protected override void DoOnLeave()
	{
		base.DoOnLeave();
		
		// Leaves the grid origin on the first control point; this indexes ControlPoints[0], so the
		// spline must hold at least one point on leave.
		m_gridPlaneOrigin = TrackSpline.ControlPoints[0].transform.position;
		
		TrackEditor.Decorator.ResumeDecoration();
	}
	
	protected override void DoUpdate()
	{
		base.DoUpdate();
		
		// Brush following pauses while elevating, so the elevation step is the only change to the
		// last point that frame.
		if(m_hasInitialPoint && !m_isElevating)
		{
			UpdateMoving();
		}
		
		// elevation
		if(m_isElevating)
		{
			float addedValue;
			// GetTimedValue turns the hold time since StartTimedValue into an offset along the
			// grid normal, and that offset is applied only when it returns true.
			if(GetTimedValue(m_elevationLowPrecisionStep * m_elevationDir,	// increments during tooltip, lower precision step in meters
							m_elevationHighPrecisionSpeed * m_elevationDir,	// speed during high precision, meters per second
							true,
							out addedValue))
			{
				// check if valid position in case
				Vector3 onScreenPos = Camera.Camera.WorldToScreenPoint(TrackSpline.LastPoint.transform.position + m_gridPlaneNormal * addedValue);
				// The move is applied only if the raised or lowered point would still project
				// inside the camera's pixel rectangle, so elevation cannot push it off screen.
				if(onScreenPos.x >= Camera.Camera.pixelRect.x && onScreenPos.x <= Camera.Camera.pixelRect.x + Camera.Camera.pixelRect.width
				   && onScreenPos.y >= Camera.Camera.pixelRect.y && onScreenPos.y <= Camera.Camera.pixelRect.y + Camera.Camera.pixelRect.height)
				{
					TrackEditorSplinePoint splinePoint = TrackSpline.LastPoint;
					
					// After the move, the point's normal and helper are rebuilt, and the brush and
					// m_prevPaintPosition are set to the point, so UpdateMoving sees no delta when
					// elevation stops.
					splinePoint.MoveForSampling(m_gridPlaneNormal * addedValue, m_snapToGrid);
					TrackSpline.UpdateNormal(splinePoint.PointIndex, ComputeCurrentPointNormal());
					TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
					
					BrushPosition = splinePoint.transform.position;
					m_prevPaintPosition = splinePoint.transform.position;
					
					
					// The grid is rebuilt through the moved point and the previous point's control
					// point, with an upward normal.
					RefreshGridParameters(BrushPosition, TrackSpline.BezierSpline.GetControlPoint(TrackSpline.PrevPoint.PointIndex), Vector3.up);
					
					Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
					
					// The cursor is warped onto the moved brush unless the mouse is busy.
					if(!ProMouse.Instance.MouseBusy)
					{
						Vector3 worldCursorInScreenSpace2D = Camera.Camera.WorldToScreenPoint(BrushPosition);
						ProMouse.Instance.SetCursorPosition((int)worldCursorInScreenSpace2D.x, (int)worldCursorInScreenSpace2D.y);
					}
				}
			}
		}
		
		// twisting
		if(m_isTwisting)
		{
			// Each frame adds m_twistAngleStep degrees; past ±179 the step is cut to what reaches
			// the limit. Example: at 178 with a step of 2 the total would be 180, so this frame
			// rotates 179 − 178 = 1 degree and the total stays at 179.
			float twistAngle = m_twistAngleStep;
			m_twistAngle += m_twistAngleStep;
			if(Mathf.Abs(m_twistAngle) > 179f)
			{
				float trueMaxRoll = 179f * Mathf.Sign(m_twistAngle);
				twistAngle = trueMaxRoll - (m_twistAngle - m_twistAngleStep);
				m_twistAngle = trueMaxRoll;
			}
			
			for(int i=0; i<m_numPointsToTwist; i++)
			{
				// Point i back from the end receives twist/(i+1), so with three points and a
				// 2-degree step they roll 2, 1 and about 0.67 degrees; the index steps back by 2
				// control points from the last.
				float twistForPoint = twistAngle / (i+1);
				
				var point = TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1 - (i*2)] as TrackEditorSplinePoint;
				point.Rotate(twistForPoint, TrackEditorSelectable.ERotationAxis.Roll, true);
			}
		}
		
		// radius helper handling
		if(m_lastOverlappedPoint != null)
		{
			// ShowRadiusHelper is assigned the test result: the helper shows while the last point
			// is within 16.1 units of the overlapped point, and the reference is dropped once it
			// moves farther.
			if(!(m_lastOverlappedPoint.ShowRadiusHelper = (Vector3.Distance(TrackSpline.LastPoint.transform.position, m_lastOverlappedPoint.transform.position) < 16.1f)))
			{
				m_lastOverlappedPoint = null;
			}
		}
	}
	
	/// <summary>
	/// A move is applied only when the brush has travelled more than about 0.63 units (squared
	/// length 0.4) from m_prevPaintPosition, or when m_isPositionDirty is set.
	/// </summary>
	protected virtual void UpdateMoving()
	{
		Vector3 currentPos = BrushPosition;
		Vector3 deltaMove = currentPos - m_prevPaintPosition;
		
		if(deltaMove.sqrMagnitude > 0.4f || m_isPositionDirty)
		{
			// More than four curves (the start and two points, each followed by its helper) are
			// needed before pointing at the first point closes the loop, so a short start cannot
			// fold back on itself.
			if(TrackSpline.CurveCount > 4 && IsPointingAtSplinePoint(TrackSpline.ControlPoints[0]))
			{
				// check if should close the loop because the mouse has reached the first loop point
				if(!TrackSpline.Loop)
				{
					// Closing hides the trailing guides, removes the two trailing sections and
					// joins the spline back to its start; m_prevPaintPosition is updated so the
					// next move is measured from here.
					TrackSpline.PrevPoint.ShowDirection = false;
					TrackSpline.PrevPoint.ShowTransversal = false;
					TrackSpline.LastPoint.ShowLimitLines = false;
					
					TrackSpline.RemoveLastSection();
					TrackSpline.RemoveLastSection();
					
					TrackSpline.LoopSpline();
					
					m_prevPaintPosition = currentPos;
				}
			}
			else
			{
				if(deltaMove.sqrMagnitude > 0.4f || m_isPositionDirty)
				{
					// Moving on from a closed loop reopens it and forces a new trailing point at
					// the brush, which is then moved like the open case.
					if(TrackSpline.Loop)
					{
						TrackSpline.UnloopSpline();
						
						AddPoint(currentPos, true);
						
						TrackEditorSplinePoint splinePoint = TrackSpline.LastPoint;
						// The last argument constrains the move: Vector3.up when snapped to the
						// start plane, the computed point normal when flattening, and zero
						// otherwise.
						splinePoint.MoveForSampling(deltaMove, m_snapToGrid, Vector3.zero, m_snapToStartPlane ? Vector3.up : (m_flattenSlope ? ComputeCurrentPointNormal() : Vector3.zero));
						TrackSpline.UpdateNormal(splinePoint.PointIndex, ComputeCurrentPointNormal());
						TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
						
						// The point is rolled by the accumulated twist after its normal is
						// rebuilt.
						TrackSpline.LastPoint.Rotate(m_twistAngle, TrackEditorSelectable.ERotationAxis.Roll, false);
						
						// Takes the moved point's actual position rather than the brush position
						// as the next delta reference.
						currentPos = TrackSpline.LastPoint.Position;
					}
					else
					{
						TrackEditorSplinePoint splinePoint = TrackSpline.LastPoint;
						splinePoint.MoveForSampling(deltaMove, m_snapToGrid, Vector3.zero, m_snapToStartPlane ? Vector3.up : (m_flattenSlope ? ComputeCurrentPointNormal() : Vector3.zero));
						TrackSpline.UpdateNormal(splinePoint.PointIndex, ComputeCurrentPointNormal());
						TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
					
						TrackSpline.LastPoint.Rotate(m_twistAngle, TrackEditorSelectable.ERotationAxis.Roll, false);
					}
	
					m_prevPaintPosition = currentPos;
				}
			}
		}
	}
	
	/// <summary>
	/// A suspended tool ignores the press.
	/// </summary>
	protected virtual void OnAddPoint(InputActionEventData inputData)
	{
		if(Suspended)
		{
			return;
		}
		
		// Confirming a point ends snap, flatten, twist and direction snapping, so each new point
		// starts unconstrained.
		m_snapToStartPlane = false;
		m_flattenSlope = false;
		m_twistAngle = 0;
		m_numPointsToTwist = 1;
		m_snappedToDir = false;
		m_snapToDirTimer = 0;
		// The brush jumps 40 units ahead of the last point along its direction. The grid is
		// rebuilt through that spot and the Bezier control point before the last, with an upward
		// normal.
		Vector3 newBrushPos = TrackSpline.LastPoint.transform.position + TrackSpline.LastPoint.Direction.normalized * 40f;
		var controlPointCount = TrackSpline.BezierSpline.ControlPointCount;
		var lastIndex = controlPointCount - 1;
		RefreshGridParameters(newBrushPos, TrackSpline.BezierSpline.GetControlPoint(lastIndex - 1), Vector3.up);

		Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
		BrushPosition = newBrushPos;
		// On a closed loop the press finishes the tool once there are more than four curves.
		// Otherwise a point is added unless the new brush spot lies within 16 units of the first
		// point. Example: a last point 30 units from the start and facing it puts the brush 10
		// units away, so no point is added.
		if (TrackSpline.Loop)
		{
			if (TrackSpline.CurveCount > 4)ExitTool();
		}
		else if(!IsOverlappingPoint(BrushPosition, TrackSpline.ControlPoints[0]))
		{
			RefreshCamera(TrackSpline.LastPoint);
			TrackSpline.LastPoint.RefreshRenderPointsAround(false, true, false);
			// AddPoint is not forced here, so it also skips a spot within one grid cell of the
			// previous point.
			AddPoint(newBrushPos);
		}
	}
	

	/// <summary>
	/// Appends a point at currentPos with a helper for its section. Unless force is set, it returns
	/// unchanged when currentPos lies less than Grid.CellSize from the last appended point.
	/// Example: with a 10-unit cell, a spot 8 units away gives 64 &lt; 100 and is skipped.
	/// </summary>
	public void AddPoint(Vector3 currentPos, bool force = false)
	{
		float dist = Grid.CellSize;
		
		if(!force)
		{
			if((currentPos - m_prevPoint).sqrMagnitude < dist * dist)	// prevent points too close
			{
				return;
			}
		}
		// Both references move to the new point, so the next UpdateMoving delta and the next
		// spacing check start from here.
		m_prevPoint = currentPos;

		m_prevPaintPosition = currentPos;

		m_hasInitialPoint = true;
		
		// When curves already exist, the direction and transversal guides pass from the previous
		// point to the current last point. That point also stops being moved before the new one is
		// appended.
		if(TrackSpline.CurveCount > 0)
		{
			TrackSpline.PrevPoint.ShowDirection = false;
			TrackSpline.PrevPoint.ShowTransversal = false;
			TrackSpline.LastPoint.ShowDirection = true;
			TrackSpline.LastPoint.ShowTransversal = true;
			
			TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1].StopMove();
		}
		
		TrackSpline.AppendPoint(currentPos);
		TrackSpline.InsertSectionHelperPoint(TrackSpline.Sections.Count - 1);

		// Only the newest point shows limit lines, and it becomes the only highlighted item.
		TrackSpline.PrevPoint.ShowLimitLines = false;
		TrackSpline.LastPoint.ShowLimitLines = true;

		ClearManipulated();
		
		List<TrackEditorSelectable> toHighlight = new List<TrackEditorSelectable>();
		toHighlight.Add(TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1]);

		HighlightItems(toHighlight);
	}

	protected void ExitTool()
	{
		// Clearing this stops DoUpdate from moving points after the tool finishes.
		m_hasInitialPoint = false;
		
		IsDone = true;
	}
	
	/// <summary>
	/// Returns the first control point in list order, other than ignorePoint, that overlaps pos.
	/// The first control point counts only when the spline has exactly three control points.
	/// overlappedPoint is left unchanged when nothing matches.
	/// </summary>
	protected bool IsOverlappingPoint(Vector3 pos, TrackEditorSelectable ignorePoint, ref TrackEditorSplinePoint overlappedPoint)
	{
		foreach(var point in TrackSpline.ControlPoints)
		{
			if(point != ignorePoint)
			{
				if(IsOverlappingPoint(pos, point))
				{
					if(point != TrackSpline.ControlPoints[0] || TrackSpline.ControlPoints.Count == 3)
					{
						overlappedPoint = point as TrackEditorSplinePoint;
						return true;
					}
				}	
			}
		}
		
		return false;
	}
	
	protected bool IsOverlappingPoint(Vector3 pos, TrackEditorSelectable selectable)
	{
		// Only non-helper spline points within 16 world units count as overlapping.
		if(!selectable.IsHelper 
			&& selectable is TrackEditorSplinePoint
			&& Vector3.Distance(selectable.transform.position, pos) < 16f)
		{
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Gives the up vector for the newest point. With snap or flatten active it is Vector3.up.
	/// Otherwise the previous normal is kept for a small rise along it, and a steeper segment
	/// blends toward a tilted normal.
	/// </summary>
	protected virtual Vector3 ComputeCurrentPointNormal()
	{
		if(!m_snapToStartPlane && !m_flattenSlope)
		{
			var worldUp = Vector3.up;
			var delta = TrackSpline.BezierSpline.GetControlPoint(TrackSpline.LastPoint.PointIndex) - TrackSpline.BezierSpline.GetControlPoint(TrackSpline.PrevPoint.PointIndex);
			float HeightVariation = Vector3.Project(delta, TrackSpline.PrevPoint.Normal.normalized).magnitude;

			// Compares the segment's length along the previous normal. Example: a rise of 3 units
			// keeps that normal, while a rise of 8 units takes the blended branch.
			if(HeightVariation <= 5f)
			{
				worldUp = TrackSpline.PrevPoint.Normal;
			}
			else
			{
				//The Normal is actually the cross of the Direction and the current Normal, this is to avoid to deviate the track to a side
				var invertedTPD = (Vector3.Dot (delta, TrackSpline.PrevPoint.Normal) < 0) ? Vector3.Cross (TrackSpline.PrevPoint.Direction, delta.normalized).normalized: -(Vector3.Cross (TrackSpline.PrevPoint.Direction, delta.normalized).normalized);
				// realAngle is the sideways offset of the segment. Slerp clamps t = realAngle/40
				// to [0, 1], so a 20-unit side offset lands halfway and 40 or more returns the
				// previous normal.
				float realAngle = Vector3.Project (delta, Vector3.Cross (TrackSpline.PrevPoint.Direction, TrackSpline.PrevPoint.Normal)).magnitude;
				float PointAngleTPD = Vector3.Project (delta, TrackSpline.PrevPoint.Direction).magnitude * Mathf.Sign(Vector3.Dot(delta, TrackSpline.PrevPoint.Direction));
				Vector3 invertedDK = Vector3.Slerp (Vector3.Cross(TrackSpline.LastPoint.Direction,invertedTPD), TrackSpline.PrevPoint.Normal, realAngle / 40f);

				worldUp = invertedDK;
			}
			// Crossing twice removes the component of worldUp along the last point's direction,
			// leaving a vector perpendicular to it, scaled by that direction's squared length.
			worldUp = Vector3.Cross(Vector3.Cross(TrackSpline.LastPoint.Direction, worldUp), TrackSpline.LastPoint.Direction);
			return worldUp;
		}
		
		return Vector3.up;
	}
	
	/// <summary>
	/// True when the brush is within 20 pixels of the point on screen and within 400 world units of
	/// it.
	/// </summary>
	protected bool IsPointingAtSplinePoint(TrackEditorSelectable point)
	{
		Vector3 pointPos2D = Camera.Camera.WorldToScreenPoint(point.transform.position);
		pointPos2D.z = 0; // important: do not compare Z
		Vector3 brushPos2D = Camera.Camera.WorldToScreenPoint(BrushPosition);
		brushPos2D.z = 0; // important: do not compare Z
		
		bool result = Vector3.Distance(pointPos2D, brushPos2D) < 20f && Vector3.Distance(point.transform.position, BrushPosition) < 20 * 20;
		
		return result;
	}
	
	/// <summary>
	/// Saves the grid plane, then lays it flat at m_defaultTrackHeight under the last point,
	/// keeping the plane direction. A joystick keeps the brush x and z and drops it to that height;
	/// a mouse takes the grid position under the cursor if there is one.
	/// </summary>
	private void OnSnapToStartPlane(InputActionEventData inputData)
	{
		m_bkpGridPlaneDirection = m_gridPlaneDir;
		m_bkpGridPlaneNormal = m_gridPlaneNormal;
		m_bkpGridPlaneOrigin = m_gridPlaneOrigin;
		m_gridPlaneNormal = Vector3.up;
		m_gridPlaneOrigin = new Vector3(TrackSpline.LastPoint.transform.position.x, m_defaultTrackHeight, TrackSpline.LastPoint.transform.position.z);
		
		Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
		
		if(Player.controllers.GetLastActiveController().type == ControllerType.Joystick)
		{
			BrushPosition = new Vector3(BrushPosition.x, m_defaultTrackHeight, BrushPosition.z);
		}
		else
		{
			Vector3 outPos = Vector3.zero;
			if(GetGridPositionUnderCursor(ref outPos))
			{
				BrushPosition = outPos;
			}
		}
		
		// The delta reference is reset to the last point, whose normal is set straight up, and the
		// twist is cleared.
		m_prevPaintPosition = TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1].transform.position;
		
		TrackSpline.UpdateNormal(TrackSpline.LastPoint.PointIndex, Vector3.up);
		TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
		
		m_snapToStartPlane = true;
		m_twistAngle = 0f;
	}
	
	/// <summary>
	/// Acts only when the snap was set: it restores the saved plane. A joystick brush is projected
	/// onto that plane, and a mouse brush takes the grid spot under the cursor.
	/// </summary>
	private void OnUnsnapFromStartPlane(InputActionEventData inputData)
	{
		if(m_snapToStartPlane)
		{
			m_gridPlaneDir = m_bkpGridPlaneDirection;
			m_gridPlaneNormal = m_bkpGridPlaneNormal;
			m_gridPlaneOrigin = m_bkpGridPlaneOrigin;
			
			Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
			
			if(Player.controllers.GetLastActiveController().type == ControllerType.Joystick)
			{
				BrushPosition = m_gridPlaneOrigin + Vector3.ProjectOnPlane(BrushPosition - m_gridPlaneOrigin, m_gridPlaneNormal);
			}
			else
			{
				Vector3 outPos = Vector3.zero;
				if(GetGridPositionUnderCursor(ref outPos))
				{
					BrushPosition = outPos;
				}
			}
			
			m_snapToStartPlane = false;
		}
	}
	
	/// <summary>
	/// Saves the plane direction and normal but not the origin, and gives the last point the
	/// current grid normal. m_isPositionDirty makes the next UpdateMoving reapply the point with
	/// the flattened constraint.
	/// </summary>
	private void OnFlattenSlope(InputActionEventData inputData)
	{
		m_bkpGridPlaneDirection = m_gridPlaneDir;
		m_bkpGridPlaneNormal = m_gridPlaneNormal;
		
		TrackSpline.UpdateNormal(TrackSpline.LastPoint.PointIndex, m_gridPlaneNormal);
		TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
		
		m_flattenSlope = true;
	
		m_isPositionDirty = true;
	}
	
	/// <summary>
	/// Restores the saved direction and normal only if flattening was set, and marks the position
	/// dirty so the point is resampled without the constraint.
	/// </summary>
	private void OnUnflattenSlope(InputActionEventData inputData)
	{
		if(m_flattenSlope)
		{
			m_gridPlaneDir = m_bkpGridPlaneDirection;
			m_gridPlaneNormal = m_bkpGridPlaneNormal;
			Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));
			
			
			m_flattenSlope = false;
			m_isPositionDirty = true;
		}
	}
	
	/// <summary>
	/// Does nothing at two curves or fewer. Otherwise it removes the two trailing sections and
	/// restores the guides unless the previous point is the first. It then puts the brush and grid
	/// origin 40 units ahead of the previous point and warps the cursor there.
	/// </summary>
	protected virtual void OnUndo(InputActionEventData inputData)
	{
		if (TrackSpline.CurveCount > 2)
		{
			TrackSpline.PrevPoint.ShowDirection = false;
			TrackSpline.PrevPoint.ShowTransversal = false;
			TrackSpline.LastPoint.ShowLimitLines = false;
			
			TrackSpline.RemoveLastSection();
			TrackSpline.RemoveLastSection();

			if(TrackSpline.PrevPoint.PointIndex > 0)
			{
				TrackSpline.PrevPoint.ShowDirection = true;
				TrackSpline.PrevPoint.ShowTransversal = true;
				TrackSpline.LastPoint.ShowLimitLines = true;
			}

			int newIndex = TrackSpline.PrevPoint.PointIndex;
			Vector3 newPos = TrackSpline.BezierSpline.GetControlPoint(newIndex);
			
			m_gridPlaneOrigin = TrackSpline.PrevPoint.transform.position + TrackSpline.PrevPoint.Direction * 40f;
			
			RefreshCamera(TrackSpline.PrevPoint);
			
			BrushPosition = TrackSpline.PrevPoint.transform.position + TrackSpline.PrevPoint.Direction * 40f;
			m_prevPaintPosition = TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1].transform.position;
			
			// The trailing point's normal is rotated onto the previous point's normal before its
			// helper is refreshed.
			TrackSpline.RotateNormal(TrackSpline.LastPoint.PointIndex, Quaternion.FromToRotation(TrackSpline.LastPoint.Normal, TrackSpline.PrevPoint.Normal));
			TrackSpline.UpdateHelperPoint(TrackSpline.LastHelper.PointIndex);
			
			Vector3 worldCursorInScreenSpace2D = Camera.Camera.WorldToScreenPoint(BrushPosition);
			ProMouse.Instance.SetCursorPosition((int)worldCursorInScreenSpace2D.x, (int)worldCursorInScreenSpace2D.y);

			m_twistAngle = 0;
		}
	}
	
	/// <summary>
	/// Needs more than two curves. It closes the spline the same way as reaching the first point,
	/// rebuilds the grid from the last two Bezier control points and the last point's normal, then
	/// finishes the tool.
	/// </summary>
	protected virtual void OnFinalize(InputActionEventData inputData)
	{
		if(Suspended)
		{
			return;
		}
		
		if (TrackSpline.CurveCount > 2)
		{
			TrackSpline.PrevPoint.ShowDirection = false;
			TrackSpline.PrevPoint.ShowTransversal = false;
			TrackSpline.LastPoint.ShowLimitLines = false;
			
			TrackSpline.RemoveLastSection();
			TrackSpline.RemoveLastSection();
			
			TrackSpline.LoopSpline();
			
			var controlPointCount = TrackSpline.BezierSpline.ControlPointCount;
			var lastIndex = controlPointCount - 1;
			Vector3 nextPos1 = TrackSpline.BezierSpline.GetControlPoint(lastIndex);
			Vector3 nextPos2 = TrackSpline.BezierSpline.GetControlPoint(lastIndex - 1);
			RefreshGridParameters(nextPos1, nextPos2, TrackSpline.LastPoint.Normal);
			Grid.Transform(m_gridPlaneOrigin, Quaternion.LookRotation(Vector3.Cross(m_gridPlaneDir, m_gridPlaneNormal), m_gridPlaneNormal));

			ExitTool();
		}
	}
	
	/// <summary>
	/// The twist handlers set a 2-degree step, negative for left, that DoUpdate adds each frame
	/// while m_isTwisting is set.
	/// </summary>
	private void OnStartTwistLeft(InputActionEventData inputData)
	{
		m_isTwisting = true;
		m_twistAngleStep = -2f; 
	}
	
	private void OnStartTwistRight(InputActionEventData inputData)
	{
		m_isTwisting = true;
		m_twistAngleStep = 2f;
	}
	
	private void OnStopTwist(InputActionEventData inputData)
	{
		m_isTwisting = false;
	}
	
	/// <summary>
	/// Starts moving the selected items when OperateOnSelected is set, otherwise the highlighted
	/// ones, then starts the timer that GetTimedValue reads.
	/// </summary>
	private void OnStartElevateUp(InputActionEventData inputData)
	{
		m_isElevating = true;
		m_elevationDir = 1f;
		m_moveDirection = TrackEditorSelectable.EMoveDirection.ElevationUp;
		
		foreach (TrackEditorSelectable selectable in OperateOnSelected ? SelectedItems : HighlightedItems)
		{
			selectable.StartMove();
		}
		StartTimedValue();
	}
	
	private void OnStartElevateDown(InputActionEventData inputData)
	{
		m_isElevating = true;
		m_elevationDir = -1f;
		m_moveDirection = TrackEditorSelectable.EMoveDirection.ElevationDown;
		
		foreach (TrackEditorSelectable selectable in OperateOnSelected ? SelectedItems : HighlightedItems)
		{
			selectable.StartMove();
		}
		StartTimedValue();
	}
	
	private void OnStopElevate(InputActionEventData inputData)
	{
		m_isElevating = false;
		m_moveDirection = TrackEditorSelectable.EMoveDirection.All2D;
		
		// The items the start handlers started are stopped.
		foreach (TrackEditorSelectable selectable in OperateOnSelected ? SelectedItems : HighlightedItems)
		{
			// Render points around each item are refreshed before its move stops.
			selectable.RefreshRenderPointsAround(false, true, false);
			selectable.StopMove();
		}
	}
}
