/*
 * Highlights the spline item under the cursor every update and turns the highlight into the
 * selection when the select button is released, unless LockSelection is set. A selection sets the
 * grid origin and moves the camera toward the averaged position of the selected points, in a way
 * chosen by the camera view type. m_currentCameraTarget records the point the camera last went to,
 * stored two points to the left in TrackFollow view. The tool finishes once the spline has no
 * curves left.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackEditorSplinePointSelectTool : TrackEditorCursorTool
{
	private int							m_currentHighlightIndex = 0;
	/// <summary>
	/// Reused on each update to avoid allocation; m_highlightedItemsEmptyCache is passed instead
	/// when nothing is under the cursor.
	/// </summary>
	private	List<TrackEditorSelectable> m_highlightedItemsCache = new List<TrackEditorSelectable>(4);
	private List<TrackEditorSelectable> m_highlightedItemsEmptyCache = new List<TrackEditorSelectable>();

	public TrackEditorSplinePointSelectTool()
	:	base()
	{
	}

	public bool LockSelection
	{
		get;
		set;
	}

	protected bool IgnoreClick
	{
		get;
		set;
	}

	protected override void RegisterInputs()
	{
		base.RegisterInputs();
		RegisterButtonInput(RewiredActions.Editor_Select, 
			Rewired.InputActionEventType.ButtonJustReleased, 
			new System.Action<Rewired.InputActionEventData>(OnSelect));
	}

	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnSelect));
	}

	protected override string GetToolName() { return "SelectTool"; }

	protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
	{
		base.DoOnEnter(firstTool, isFirstToolWithinGroup);

		if (isFirstToolWithinGroup)		
		{
			// With a joystick as the last active controller, the first control point starts
			// highlighted.
			if (Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick)
			{
				List<TrackEditorSelectable> controlPoints = new List<TrackEditorSelectable>();
				controlPoints.Add(TrackSpline.ControlPoints[0]);
				HighlightItems(controlPoints);
			}

			m_currentCameraTarget = TrackSpline.ControlPoints[0] as TrackEditorSplinePoint;

			switch (Camera.ViewType)
			{
				case TrackEditorCamera.EViewType.Flat :
					Camera.StartMoveTo(m_gridPlaneOrigin, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
					break;
				case TrackEditorCamera.EViewType.Orthogonal :
					// The view direction is the grid normal flipped so its y is never positive,
					// projected onto the plane whose normal is (1, 1.5, 1); for example, a normal
					// of (0, 1, 0) becomes (0, -1, 0) before projection.
					Vector3 dir = (m_gridPlaneNormal.y > 0) ? -m_gridPlaneNormal : m_gridPlaneNormal;
					Vector3 endDir = Vector3.ProjectOnPlane(dir, (new Vector3(1, 1.5f, 1)));
					Camera.StartRotateTo(m_gridPlaneOrigin, endDir, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
					break;
			}
			m_cursorWorldPos = TrackSpline.ControlPoints[0].transform.position;
		}
		OperateOnSelected = true;
	}

	protected override void DoOnLeave()
	{
		base.DoOnLeave();
	}

	protected override void DoUpdate()
	{
		base.DoUpdate();
		if (!LockSelection)
		{
			UpdateSelecting();
		}
		if (TrackSpline.CurveCount == 0)
		{
			IsDone = true;
		}
	}

	public override void ChangeCamera(TrackEditorCamera camera)
	{
		if (camera.ViewType == TrackEditorCamera.EViewType.TrackFollow)
		{
			// TrackFollow stores the target two points to the left. Entering that view shifts the
			// target left by two and leaving it shifts it back right by two, so switching between
			// two TrackFollow cameras leaves it unchanged.
			m_currentCameraTarget = m_currentCameraTarget.LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint;
		}

		if (Camera.ViewType == TrackEditorCamera.EViewType.TrackFollow)
		{
			m_currentCameraTarget = m_currentCameraTarget.RightNeighbour.RightNeighbour as TrackEditorSplinePoint;
		}
		base.ChangeCamera(camera);
	}

	protected virtual void UpdateSelecting()
	{
	    if (Suspended)
	        return;
		m_highlightedItemsCache.Clear();

		// Joystick users pick through the virtual CursorPosition, and other users through the
		// mouse cursor.
		TrackEditorSelectable selectable = Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick ? GetSelectableUnderPos(CursorPosition) : GetSelectableUnderCursor();

		m_highlightedItemsCache.Add(selectable); 
		// A section whose first point is a helper also highlights its left neighbour; otherwise, a
		// section whose last point is a helper highlights its right neighbour.
		if (selectable is TrackEditorSplineSection)
		{
			if ((selectable as TrackEditorSplineSection).FirstPoint.IsHelper && selectable.LeftNeighbour != null)
			{
				m_highlightedItemsCache.Add(selectable.LeftNeighbour); 
			}
			else if ((selectable as TrackEditorSplineSection).LastPoint.IsHelper && selectable.RightNeighbour != null)
			{
				m_highlightedItemsCache.Add(selectable.RightNeighbour); 
			}
		}

		// The cache may hold a null entry here, so the empty list is used when nothing was found.
		HighlightItems(selectable != null ? m_highlightedItemsCache : m_highlightedItemsEmptyCache);
	}

	public virtual void OnSelect(Rewired.InputActionEventData inputData)
	{
	    if (Suspended || LockSelection)
	        return;
		if (!IgnoreClick)
		{
			if (HighlightedItems.Count > 0)
			{
				ClearSelection();
				foreach (var item in HighlightedItems)
				{
					if (!SelectedItems.Contains(item))
					{
						AddItemToSelection(item);
					} else {
						RemoveItemFromSelection(item);
					}
				}

				// Averages positions over the selected items, where a point counts once and a
				// section adds both end points. A point at (0,0,0) with a section from (2,0,0) to
				// (4,0,0) gives (6,0,0)/3 = (2,0,0). The grid origin ends at the last non-helper
				// point visited, and firstSelectedPoint is the first one.
				int numPoints = 0;
				Vector3 pos = Vector3.zero;
                Vector3 npos = Vector3.up;
				TrackEditorSplinePoint firstSelectedPoint = null;

				foreach (var item in SelectedItems)
				{
					if (item is TrackEditorSplinePoint)
					{
						pos += item.transform.position;
						numPoints++;
						int pointIndex = (item as TrackEditorSplinePoint).PointIndex;
						m_gridPlaneOrigin = item.transform.position;
						if (firstSelectedPoint == null)
						{
							firstSelectedPoint = item as TrackEditorSplinePoint;
	                    }
					}
					else if (item is TrackEditorSplineSection)
					{
						pos += (item as TrackEditorSplineSection).FirstPoint.transform.position;
						pos += (item as TrackEditorSplineSection).LastPoint.transform.position;
                        numPoints += 2;
                        if (!(item as TrackEditorSplineSection).FirstPoint.IsHelper)
                        {
							int pointIndex = ((item as TrackEditorSplineSection).FirstPoint as TrackEditorSplinePoint).PointIndex;
							m_gridPlaneOrigin = (item as TrackEditorSplineSection).FirstPoint.transform.position;
							if (firstSelectedPoint == null)
							{
								firstSelectedPoint = (item as TrackEditorSplineSection).FirstPoint as TrackEditorSplinePoint;
							}
	                    }
					}
				}
				pos /= numPoints;

				// In TrackFollow the stored target is two points left of the point the camera went
				// to, so it is shifted back before comparing. The camera only moves when the
				// selection starts at a different point.
				TrackEditorSplinePoint target = (Camera.ViewType == TrackEditorCamera.EViewType.TrackFollow) ? m_currentCameraTarget.RightNeighbour.RightNeighbour as TrackEditorSplinePoint : m_currentCameraTarget;
				if (firstSelectedPoint != target)
				{
					if (Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick)
					{
						Vector3 selectedSplinePointPos = Vector3.zero;
						if (GetSelectableHitPointUnderPos(CursorPosition, ref selectedSplinePointPos))
						{
							KeepCursorWorldPos = true;
							CursorWorldPosition = selectedSplinePointPos;
						}
					}

					switch (Camera.ViewType)
					{
						case TrackEditorCamera.EViewType.Flat :
							Camera.StartMoveTo(pos, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
							break;
						case TrackEditorCamera.EViewType.Orthogonal :
							Vector3 dir = (m_gridPlaneNormal.y > 0) ? -m_gridPlaneNormal : m_gridPlaneNormal;
							Vector3 endDir = Vector3.ProjectOnPlane(dir, (new Vector3(1, 1.5f, 1)));
							Camera.StartRotateTo(pos, endDir, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
							break;
						case TrackEditorCamera.EViewType.TrackFollow :
							// Copies the spline from the current target to a point
							// (ControlPointsPerCurveCount - 1) * 2 points before the selected
							// point; with 4 control points per curve that is 6 points back.
							TrackSpline.BezierSpline.CopyTo(ref m_cameraSpline, 
								TrackSpline.BezierSpline.ComputePointIndex(m_currentCameraTarget.PointIndex), 
								TrackSpline.BezierSpline.ComputePointIndex(firstSelectedPoint.PointIndex - (TrackSpline.ControlPointsPerCurveCount - 1) * 2));
							Camera.StartMoveAlong(m_cameraSpline, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd);
							break;
					}
					m_currentCameraTarget = (Camera.ViewType == TrackEditorCamera.EViewType.TrackFollow) ? 
						firstSelectedPoint.LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint : 
						firstSelectedPoint;
				}
			}
			else
			{
				ClearSelection();
			}
		}
	}

	private void HighlightNextItem(float value)
	{
		List<TrackEditorSelectable> items = new List<TrackEditorSelectable>();
		// Candidates alternate first point, then section, for each section whose first point is
		// not a helper.
		foreach (TrackEditorSelectable item in TrackSpline.Sections)
		{
			if (item is TrackEditorSplineSection && !(item as TrackEditorSplineSection).FirstPoint.IsHelper)
			{
				items.Add((item as TrackEditorSplineSection).FirstPoint);
				items.Add(item);
			}
		}

		List<TrackEditorSelectable> toHighlight = new List<TrackEditorSelectable>();
		if (HighlightedItems.Count == 0)
		{
			m_currentHighlightIndex = 0;
			toHighlight.Add(items[0]);
			HighlightItems(toHighlight);
		}
		else
		{
			// Mathf.Sign maps 0 to 1, so a zero value steps forward. The index wraps both ways:
			// with 6 items, 5 + 1 gives 0 and 0 - 1 gives 5.
			m_currentHighlightIndex += (int)Mathf.Sign(value);
			m_currentHighlightIndex = m_currentHighlightIndex >= 0 ?
				m_currentHighlightIndex % items.Count :
				items.Count + m_currentHighlightIndex;

			TrackEditorSelectable toAdd = items[m_currentHighlightIndex];
			toHighlight.Add(toAdd);
			// A section that ends in a helper point also highlights its right neighbour, as
			// UpdateSelecting does.
			if (toAdd is TrackEditorSplineSection && (toAdd as TrackEditorSplineSection).LastPoint.IsHelper)
			{
				toHighlight.Add(toAdd.RightNeighbour); 
			}

			HighlightItems(toHighlight);
		}
	}
}
