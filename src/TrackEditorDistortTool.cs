/*
 * Bends or rolls the selected track items while a curve or twist button is held. Pressing a button
 * sets a direction of +1 or -1 and starts the timed value. On each update, after the base update,
 * GetTimedValue supplies an angle built from a low precision step and a high precision speed, both
 * signed by that direction, and the angle is applied to the selection. Releasing the button stops
 * the action.
 */
using Rewired;
using UnityEngine;

public class TrackEditorDistortTool : TrackEditorSplinePointSelectTool
{
    /// <summary>
    /// At most one of curving and twisting is active, because each start handler returns early if
    /// either flag is set.
    /// </summary>
    private bool m_isCurving = false;
    private float m_curveDir = 0f;
    private bool m_isTwisting = false;
    private float m_twistDir = 0f;

    [SerializeField, Range(0f, 180f), Tooltip("Twist low precision step in degrees")]
    private float m_twistLowPrecisionStep = 22.5f;
    [SerializeField, Range(0f, 180f), Tooltip("Twist high precision speed in degrees per second")]
    private float m_twistHighPrecisionSpeed = 30f;
    [SerializeField, Range(0f, 180f), Tooltip("Curvature low precision step in degrees")]
    private float m_curveLowPrecisionStep = 22.5f;
    [SerializeField, Range(0f, 180f), Tooltip("Curvature high precision speed in degrees per second")]
    private float m_curveHighPrecisionSpeed = 30f;
    
    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        RegisterButtonInput(RewiredActions.Editor_CurveUp, Rewired.InputActionEventType.ButtonJustPressed, OnStartCurveUp);
        RegisterButtonInput(RewiredActions.Editor_CurveDown, Rewired.InputActionEventType.ButtonJustPressed, OnStartCurveDown);
        // Both curve buttons share OnStopCurve, so releasing either one ends curving, even if it
        // is not the button that started it.
        RegisterButtonInput(RewiredActions.Editor_CurveUp, Rewired.InputActionEventType.ButtonJustReleased, OnStopCurve);
        RegisterButtonInput(RewiredActions.Editor_CurveDown, Rewired.InputActionEventType.ButtonJustReleased, OnStopCurve);

        RegisterButtonInput(RewiredActions.Editor_TwistLeft, Rewired.InputActionEventType.ButtonJustPressed, OnStartTwistLeft);
        RegisterButtonInput(RewiredActions.Editor_TwistLeft, Rewired.InputActionEventType.ButtonJustReleased, OnStopTwist);

        RegisterButtonInput(RewiredActions.Editor_TwistRight, Rewired.InputActionEventType.ButtonJustPressed, OnStartTwistRight);
        // The twist buttons likewise share OnStopTwist.
        RegisterButtonInput(RewiredActions.Editor_TwistRight, Rewired.InputActionEventType.ButtonJustReleased, OnStopTwist);
    }

    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnStartCurveUp);
        UnregisterButtonInput(OnStartCurveDown);
        UnregisterButtonInput(OnStopCurve);

        UnregisterButtonInput(OnStartTwistLeft);
        UnregisterButtonInput(OnStartTwistRight);
        UnregisterButtonInput(OnStopTwist);
    }

    protected override string GetToolName()
    {
        return "DistortTool";
    }

    protected override void DoUpdate()
    {
        base.DoUpdate();

        if(m_isCurving)
        {
            UpdateCurving();
        }
        else if(m_isTwisting)
        {
            UpdateTwisting();
        }
    }

    private void UpdateCurving()
    {
        float angle;
        // A direction of -1 negates both the step and the speed, giving for example -22.5 degrees
        // with the default step.
        if (m_isCurving && GetTimedValue(m_curveLowPrecisionStep * m_curveDir, m_curveHighPrecisionSpeed * m_curveDir, true, out angle))
        {
            for (int i = 0; i < SelectedItems.Count; ++i)
            {
                // Items that cannot be curved are skipped; twisting below applies to every
                // selected item.
                if (SelectedItems[i].CanBeCurved())
                {
                    SelectedItems[i].Curve(angle);
                }
            }
        }
    }

    private void UpdateTwisting()
    {
        float angle;
        if (m_isTwisting && GetTimedValue(m_twistLowPrecisionStep * m_twistDir, m_twistHighPrecisionSpeed * m_twistDir, true, out angle))
        {
            for (int i = 0; i < SelectedItems.Count; ++i)
            {
                SelectedItems[i].Rotate(angle, TrackEditorSelectable.ERotationAxis.Roll, true);
            }
        }
    }

    private void OnStartCurveUp(InputActionEventData inputData)
    {
        if(m_isCurving || m_isTwisting)
        {
            return;
        }

        m_isCurving = true;
        m_curveDir = 1f;

        // StartMove is called on each selected item before curving begins; the twist handlers do
        // not call it.
        for (int i = 0; i < SelectedItems.Count; ++i)
        {
            SelectedItems[i].StartMove();
        }

        // Restarts the timing that GetTimedValue reads in UpdateCurving.
        StartTimedValue();
    }

    private void OnStartCurveDown(InputActionEventData inputData)
    {
        if (m_isCurving || m_isTwisting)
        {
            return;
        }

        m_isCurving = true;
        m_curveDir = -1f;

        for (int i = 0; i < SelectedItems.Count; ++i)
        {
            SelectedItems[i].StartMove();
        }

        StartTimedValue();
    }

    private void OnStopCurve(InputActionEventData inputData)
    {
        // Clears only the curve flag and leaves twisting untouched; the start guards keep the two
        // exclusive.
        m_isCurving = false;
    }
    
    private void OnStartTwistLeft(InputActionEventData inputData)
    {
        if(m_isCurving || m_isTwisting)
        {
            return;
        }

        m_isTwisting = true;
        // Left is negative and right is positive; the sign flips both the step and the speed.
        m_twistDir = -1f;

        StartTimedValue();
    }

    private void OnStartTwistRight(InputActionEventData inputData)
    {
        if (m_isCurving || m_isTwisting)
        {
            return;
        }

        m_isTwisting = true;
        m_twistDir = 1f;

        StartTimedValue();
    }

    private void OnStopTwist(InputActionEventData inputData)
    {
        m_isTwisting = false;
    }
}
