/*
 * Changes the width of the selected spline points while the increase or decrease button is held. A
 * press sets the direction, calls StartMove on each selected item and starts timing; a release
 * stops the change. Each frame DoUpdate calls UpdateWidth, which applies a timed delta to every
 * selected item.
 */
using UnityEngine;
using Rewired;

public class TrackEditorWidthTool : TrackEditorSplinePointSelectTool
{
	// Members
	private bool 					m_isChangingWidth;
	/// <summary>
	/// +1 or -1; it scales both the step and the speed, e.g. decreasing passes -2 and -5 with the
	/// defaults.
	/// </summary>
	private float 					m_widthDir;

	/// <summary>
	/// Passed to GetTimedValue as the low-precision step, beside the high-precision speed below.
	/// </summary>
	[SerializeField][Range(0, 20)][Tooltip("Width low precision step in meters")]
	float							m_widthLowPrecisionStep = 2.0f;
	[SerializeField][Range(0, 20)][Tooltip("Width high precision speed in meters per second")]
	float							m_widthHighPrecisionSpeed = 5.0f;

	protected override void RegisterInputs()
	{
		base.RegisterInputs();
		
		RegisterButtonInput(RewiredActions.Editor_IncreaseTrackWidth, InputActionEventType.ButtonJustPressed, OnStartIncreaseWidth);
		RegisterButtonInput(RewiredActions.Editor_DecreaseTrackWidth, InputActionEventType.ButtonJustPressed, OnStartDecreaseWidth);
		// Both releases share one handler, so releasing either button stops the change even while
		// the other is held.
		RegisterButtonInput(RewiredActions.Editor_IncreaseTrackWidth, InputActionEventType.ButtonJustReleased, OnStopChangingWidth);
		RegisterButtonInput(RewiredActions.Editor_DecreaseTrackWidth, InputActionEventType.ButtonJustReleased, OnStopChangingWidth);
	}
	
	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
		
		UnregisterButtonInput(OnStartIncreaseWidth);
		UnregisterButtonInput(OnStartDecreaseWidth);
		UnregisterButtonInput(OnStopChangingWidth);
	}

	protected override string GetToolName ()
	{
		return "WidthTool";
	}
	
	protected override void DoUpdate()
	{
		// Update base first
		base.DoUpdate();

		// Update our stuff - move manipulated (changes positions of target but this is correct - it is a "tool" after all)
		if (m_isChangingWidth)
		{
			// Update target position
			UpdateWidth();
		}
	}

	// Private methods
	private void UpdateWidth()
	{
		// guard
		if (!m_isChangingWidth)
		{
			return;
		}

		// Recalculate by time
		float widthDelta;
		// The width changes only in frames where GetTimedValue returns true.
		if (GetTimedValue(m_widthLowPrecisionStep * m_widthDir, m_widthHighPrecisionSpeed * m_widthDir, true, out widthDelta))
		{
			// Change width to all selected cps
			for (int i = 0; i < SelectedItems.Count; ++i)
			{
				SelectedItems[i].ChangeWidth(widthDelta);
			}
		}
	}
	
	// Input events
	private void OnStartIncreaseWidth(InputActionEventData inputData)
	{
		// A second press while changing is ignored, so the first button pressed sets the
		// direction.
		if (m_isChangingWidth)
		{
			return;
		}
		
		m_isChangingWidth = true;
		m_widthDir = 1.0f;
		
		// Any suspension stuff
		for (int i = 0; i < SelectedItems.Count; ++i)
		{
			SelectedItems[i].StartMove();
		}

		StartTimedValue();
	}
	
	private void OnStartDecreaseWidth(InputActionEventData inputData)
	{
		if (m_isChangingWidth)
		{
			return;
		}
		
		m_isChangingWidth = true;
		m_widthDir = -1.0f;
		
		// Any suspension stuff
		for (int i = 0; i < SelectedItems.Count; ++i)
		{
			SelectedItems[i].StartMove();
		}

		StartTimedValue();
	}

	private void OnStopChangingWidth(InputActionEventData inputData)
	{
		// Only clears the flag; nothing is called on the selected items.
		m_isChangingWidth = false;
	}
}
