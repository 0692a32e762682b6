/*
 * Rotates the selected spline items while a rotate or slope button is held. Left and right turn
 * about the Yaw axis and slope up and down turn about Pitch; left and up use direction -1, right
 * and down use +1. Each press stores the axis and sign and calls StartRotate, which starts a move
 * on every selected item, suspends collider updates on every section and starts the timed value.
 * Each release calls StopRotate, which reverses this and refreshes every section's render points.
 * While rotating, DoUpdate asks GetTimedValue for the angle to apply this frame.
 */
using Rewired;
using UnityEngine;

public class TrackEditorRotateTool : TrackEditorSplinePointSelectTool
{
	/// <summary>
	/// Step and speed are both passed to GetTimedValue multiplied by m_rotationDir, so with the
	/// defaults a left press asks for -45 degrees per step or -30 degrees per second.
	/// </summary>
	[SerializeField, Range(0, 180), Tooltip("Rotation low precision step in degrees")]
	private float 						m_rotationLowPrecisionStep = 45;
	[SerializeField, Range(0, 180), Tooltip("Rotation high precision speed in degrees per second")]
	private float 						m_rotationHighPrecisionSpeed = 30;

	/// <summary>
	/// Axis and sign are overwritten by each press, so a second button pressed while one is held
	/// takes over the rotation, and releasing either button stops it.
	/// </summary>
	TrackEditorSelectable.ERotationAxis m_rotationAxis;
	float								m_rotationDir = -1;
	private bool						m_isRotating = false;

	public TrackEditorRotateTool()
	:	base()
	{
	}

	protected override void RegisterInputs()
	{
		base.RegisterInputs();
		// Pressed and released events are registered separately, and both release events of a
		// button pair share one stop handler.
		RegisterButtonInput(RewiredActions.Editor_RotateLeft,
			Rewired.InputActionEventType.ButtonJustPressed, 
			new System.Action<Rewired.InputActionEventData>(OnStartRotateLeft));
		RegisterButtonInput(RewiredActions.Editor_RotateLeft,
			Rewired.InputActionEventType.ButtonJustReleased, 
			new System.Action<Rewired.InputActionEventData>(OnStopRotate));
		RegisterButtonInput(RewiredActions.Editor_RotateRight,
			Rewired.InputActionEventType.ButtonJustPressed, 
			new System.Action<Rewired.InputActionEventData>(OnStartRotateRight));
		RegisterButtonInput(RewiredActions.Editor_RotateRight,
			Rewired.InputActionEventType.ButtonJustReleased, 
			new System.Action<Rewired.InputActionEventData>(OnStopRotate));
		RegisterButtonInput(RewiredActions.Editor_SlopeUp,
			Rewired.InputActionEventType.ButtonJustPressed, 
			new System.Action<Rewired.InputActionEventData>(OnStartSlopeUp));
		RegisterButtonInput(RewiredActions.Editor_SlopeUp,
			Rewired.InputActionEventType.ButtonJustReleased, 
			new System.Action<Rewired.InputActionEventData>(OnStopSlope));
		RegisterButtonInput(RewiredActions.Editor_SlopeDown,
			Rewired.InputActionEventType.ButtonJustPressed, 
			new System.Action<Rewired.InputActionEventData>(OnStartSlopeDown));
		RegisterButtonInput(RewiredActions.Editor_SlopeDown,
			Rewired.InputActionEventType.ButtonJustReleased, 
			new System.Action<Rewired.InputActionEventData>(OnStopSlope));
	}

	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStartRotateLeft));
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStartRotateRight));
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStopRotate));
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStartSlopeUp));
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStartSlopeDown));
		UnregisterButtonInput(new System.Action<Rewired.InputActionEventData>(OnStopSlope));
	}

	protected override string GetToolName() { return "RotateTool"; }

	protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
	{
		base.DoOnEnter(firstTool, isFirstToolWithinGroup);
	}

	protected override void DoOnLeave()
	{
		base.DoOnLeave();
	}

	protected override void DoUpdate()
	{
		base.DoUpdate();
		if (m_isRotating)
		{
			UpdateRotating();
		}
	}

	private void UpdateRotating()
	{
		float value;
		// When GetTimedValue returns false no item rotates this frame; otherwise every selected
		// item rotates by the same value about the stored axis.
		if (m_isRotating && GetTimedValue(
			m_rotationLowPrecisionStep * m_rotationDir, 
			m_rotationHighPrecisionSpeed * m_rotationDir,
			true,
			out value))
		{
			for (int i = 0; i < SelectedItems.Count; i++)
			{
				SelectedItems[i].Rotate(value, m_rotationAxis, true);
			}
		}
	}

	private void StartRotate()
	{
		m_isRotating = true;
		for (int i = 0 ; i < SelectedItems.Count; i++)
		{
			SelectedItems[i].StartMove();
		}
		// Collider updates stay off on all sections for the whole rotation, and StopRotate is what
		// turns them back on.
		for (int i = 0; i < TrackSpline.Sections.Count; i++)
		{
			(TrackSpline.Sections[i] as TrackEditorSplineSection).SuspendColliderUpdate = true;
		}
		StartTimedValue();
	}

	private void StopRotate()
	{
		m_isRotating = false;
		for (int i = 0 ; i < SelectedItems.Count; i++)
		{
			SelectedItems[i].StopMove();
		}
		// Colliders are re-enabled and render points refreshed on every section, not only the
		// sections touching the selection.
		for (int i = 0; i < TrackSpline.Sections.Count; i++)
		{
			(TrackSpline.Sections[i] as TrackEditorSplineSection).SuspendColliderUpdate = false;
			(TrackSpline.Sections[i] as TrackEditorSplineSection).RefreshRenderPoints(false, true, false, false);
		}
	}

	private void OnStartRotateLeft(Rewired.InputActionEventData inputData)
	{
		m_rotationDir = -1;
		m_rotationAxis = TrackEditorSelectable.ERotationAxis.Yaw;
		StartRotate();
	}

	private void OnStartRotateRight(Rewired.InputActionEventData inputData)
	{
		m_rotationDir = 1;
		m_rotationAxis = TrackEditorSelectable.ERotationAxis.Yaw;
		StartRotate();
	}

	private void OnStopRotate(Rewired.InputActionEventData inputData)
	{
		StopRotate();
	}

	private void OnStartSlopeUp(Rewired.InputActionEventData inputData)
	{
		m_rotationDir = -1;
		m_rotationAxis = TrackEditorSelectable.ERotationAxis.Pitch;
		StartRotate();
	}

	private void OnStartSlopeDown(Rewired.InputActionEventData inputData)
	{
		m_rotationDir = 1;
		m_rotationAxis = TrackEditorSelectable.ERotationAxis.Pitch;
		StartRotate();
	}

	private void OnStopSlope(Rewired.InputActionEventData inputData)
	{
		StopRotate();
	}
}
