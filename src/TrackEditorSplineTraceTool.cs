/*
 * Traces a spline from the cursor in the 2D view while painting, with a brush object following the
 * cursor. The stroke is split into points where it turns. Each segment keeps the directions of
 * motion since its last point. A point is appended when the motion turns more than 90 degrees from
 * any of them, or when the first curve grows past 20 units from its start.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;

public class TrackEditorSplineTraceTool : TrackEditorBrushTool
{
	private bool m_isPainting;
	
	private Vector3 m_startPaintPosition = Vector3.zero;
	private Vector3 m_prevPaintPosition = Vector3.zero;
	private float m_prevInflexionAngle;
	
	private GameObject m_brush;
	
	private List<Ray> m_directions = new List<Ray>();
	
	protected override void RegisterInputs()
	{
		
	}
	
	protected override string GetToolName()
	{
		return "TraceTool";
	}
	
	protected override void DoOnLeave()
	{
		Destroy(m_brush);
		m_brush = null;
	}
	
	protected override void DoUpdate()
	{
		m_brush.transform.position = Get2DViewCursorWorldPos();
		
		if(m_isPainting)
		{
			UpdatePainting();
		}
	}
	
	/// <summary>
	/// Steps of 1 unit or less are ignored. A successful append resets the start position and the
	/// direction history; AppendPoint receives the reversed motion as its second argument.
	/// </summary>
	private void UpdatePainting()
	{
		Vector3 currentPos = Get2DViewCursorWorldPos();
		
		Vector3 deltaMove = currentPos - m_prevPaintPosition;
		
		if(deltaMove.sqrMagnitude > 1f)
		{
			bool shouldAddpoint = TrackSpline.CurveCount == 1 && Vector3.Distance(m_startPaintPosition, currentPos) > 20f;
			
			if(!shouldAddpoint)
			{
				foreach(var direction in m_directions)
				{
					if(Vector3.Angle(direction.direction, deltaMove) > 90f)
					{
						shouldAddpoint = true;
						break;
					}
				}
			}
			
			if(shouldAddpoint && TrackSpline.AppendPoint(currentPos, -deltaMove))
			{
				m_prevInflexionAngle = 0;
				m_startPaintPosition = currentPos;
				
				m_directions.Clear();
			}
			
			if(m_directions.Count == 0 || (currentPos - m_directions[m_directions.Count - 1].origin).sqrMagnitude > 0.1f)
			{
				m_directions.Add(new Ray(currentPos, deltaMove.normalized));
			}
			
			m_prevPaintPosition = currentPos;
		}

	}
	
	private void OnStartDrawing()
	{
		m_startPaintPosition = Get2DViewCursorWorldPos();
		m_prevPaintPosition = m_startPaintPosition;
		m_prevInflexionAngle = 0;
		
		m_isPainting = true;
		
		TrackSpline.AppendPoint(m_startPaintPosition);
	}
	
	/// <summary>
	/// Ends painting and marks the tool done.
	/// </summary>
	private void OnStopDrawing()
	{
		m_isPainting = false;
		IsDone = true;
	}
}
