/*
 * Lets an operator fly the camera around a ship with Rewired input for player 0. Init resets the
 * pose, registers a handler for each action and spawns the HUD canvas; Exit removes them, destroys
 * the canvas and restores time. Position is held as m_offset in target-local space. Each manual
 * move re-captures it while following, and AutoUpdate turns it back into a world position every
 * frame, so the camera rides with the ship. SwitchMode cycles through three modes: follow and look
 * at the target, follow only, and free flight.
 */
using Rewired;
using UnityEngine;

public class CameraMarketing : ICameraCustom
{
    public CameraManager CameraManager { private get; set; }

    /// <summary>
    /// The fixed timestep that Exit restores and that UpdateTimeScale scales with Time.timeScale.
    /// </summary>
    private const float k_defaultFixedDeltaTime = 0.02f;

    /// <summary>
    /// Rewired action ids; they must match the actions defined in the input configuration.
    /// </summary>
    private const int k_actionMoveX = 13;
    private const int k_actionMoveZ = 14;
    private const int k_actionYaw = 15;
    private const int k_actionPitch = 16;
    private const int k_actionRoll = 17;
    private const int k_actionTimeScale = 18;
    private const int k_actionFocal = 19;
    private const int k_actionToggleBoost = 20;
    private const int k_actionToggleHUD = 21;
    private const int k_actionToggleMode = 22;
    private const int k_actionReset = 23;
    private const int k_actionNextTarget = 24;
    private const int k_actionPrevTarget = 25;

    [SerializeField]
    private Vector3 m_defaultOffset = Vector3.zero;

    [SerializeField]
    [Range(0.0f, 100.0f)]
    private float m_moveSpeed = 10.0f;

    [SerializeField]
    [Range(0.0f, 360.0f)]
    private float m_rotationSpeed = 10.0f;

    /// <summary>
    /// Multiplies both move and rotation speeds while boost is toggled on.
    /// </summary>
    [SerializeField]
    [Range(0.0f, 10.0f)]
    private float m_boostMultiplier = 1.0f;

    [SerializeField]
    private Canvas m_hudCanvasPrefab;

    /// <summary>
    /// Camera position in the target's local space, kept while following.
    /// </summary>
    private Vector3 m_offset = Vector3.zero;

    /// <summary>
    /// Both true means follow-and-look, only m_followTarget true means follow-only, and both false
    /// means free flight.
    /// </summary>
    private bool m_lookAtTarget = true;
    private bool m_followTarget = true;

    private bool m_isBoostEnable = false;

    private Canvas m_hudCanvas;

    private void MoveX(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();

        // Sideways moves are skipped in look-at mode; there only MoveZ translates, and Pitch and
        // Yaw orbit.
        if(!m_lookAtTarget)
        {
            // Dividing by the time scale, floored at 0.01, enlarges the steps as time slows: a
            // scale of 0.5 doubles the step, and any scale under 0.01 counts as 0.01, which is a
            // hundredfold.
            var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);
            // Space.World moves along world X, not along the camera's own right axis.
            transform.Translate(input * m_moveSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f), 0.0f, 0.0f, Space.World);
        }

        if(Target != null && m_followTarget)
        {
            // Re-captured so that AutoUpdate keeps the camera at its new place relative to the
            // target instead of pulling it back to the old offset.
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void MoveY(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();

        if(!m_lookAtTarget)
        {
            var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);
            transform.Translate(0.0f, input * m_moveSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f), 0.0f, Space.World);
        }

        if(Target != null && m_followTarget)
        {
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void MoveZ(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        // Unlike MoveX, this runs in every mode; with look-at on, the camera keeps facing the
        // target while it moves along world Z.
        var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);
        transform.Translate(0.0f, 0.0f, input * m_moveSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f), Space.World);

        if(Target != null && m_followTarget)
        {
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void Pitch(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);

        if(!m_lookAtTarget)
        {
            // Rotate defaults to local space, so free pitch turns about the camera's own right
            // axis.
            transform.Rotate(Vector3.right, input * m_rotationSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f));
        }
        else
        {
            // In look-at mode, pitch orbits the target instead of turning the camera in place.
            transform.RotateAround(Target.position, transform.right, input * m_rotationSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f));
        }

        if(Target != null && m_followTarget)
        {
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void Yaw(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);

        if(!m_lookAtTarget)
        {
            transform.Rotate(Vector3.up, input * m_rotationSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f));
        }
        else
        {
            // The orbit uses the target's up axis, so it follows the ship's tilt.
            transform.RotateAround(Target.position, Target.up, input * m_rotationSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f));
        }

        if(Target != null && m_followTarget)
        {
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void Roll(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        var dt = DeltaTime / Mathf.Max(Time.timeScale, 0.01f);

        // Roll acts only in free flight, since LookAt in AutoUpdate replaces the rotation every
        // frame in the other modes.
        if(!m_lookAtTarget)
        {
            transform.Rotate(Vector3.forward, input * m_rotationSpeed * dt * (m_isBoostEnable ? m_boostMultiplier : 1.0f));
        }

        if(Target != null && m_followTarget)
        {
            m_offset = Target.InverseTransformPoint(transform.position);
        }
    }

    private void SwitchMode(InputActionEventData inputData)
    {
        // Cycle: follow+look, then follow only, then free, then back to follow+look.
        if(m_followTarget)
        {
            if(m_lookAtTarget)
            {
                m_lookAtTarget = false;
            }
            else
            {
                m_lookAtTarget = false;
                m_followTarget = false;
            }
        }
        else
        {
            m_lookAtTarget = true;
            m_followTarget = true;
        }
    }

    private void UpdateTimeScale(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        // A full axis of 1 changes the scale by one per real second. The clamp keeps the scale
        // between 0.00001 and normal speed, never above 1.
        Time.timeScale = Mathf.Clamp(Time.timeScale + input * Time.unscaledDeltaTime, 0.00001f, 1.0f);
        // Scaling the fixed step with time keeps 50 physics steps per real second: at a scale of
        // 0.5 the step is 0.01.
        Time.fixedDeltaTime = k_defaultFixedDeltaTime * Time.timeScale;
    }

    private void UpdateFocal(InputActionEventData inputData)
    {
        var input = inputData.GetAxis();
        var dof = GetComponent<UnityStandardAssets.ImageEffects.DepthOfField>();

        if(dof != null)
        {
            // Unscaled time keeps the focus rate steady in slow motion; the focal size stays
            // between 0 and 2.
            dof.focalSize = Mathf.Clamp(dof.focalSize + input * Time.unscaledDeltaTime, 0.0f, 2.0f);
        }
    }

    private void Reset(InputActionEventData inputData)
    {
        ResetPosition();
    }

    private void ToggleBoost(InputActionEventData inputData)
    {
        m_isBoostEnable = !m_isBoostEnable;
    }

    private void ShowHUD(InputActionEventData inputData)
    {
        m_hudCanvas.enabled = !m_hudCanvas.enabled;
    }

    private void NextTarget(InputActionEventData inputData)
    {
        if(CameraManager != null)
        {
            CameraManager.NextTarget();
        }
    }

    private void PrevTarget(InputActionEventData inputData)
    {
        if(CameraManager != null)
        {
            CameraManager.PrevTarget();
        }
    }

    protected override bool Init()
    {
        // Runs first and reads Target, so the target must be set before Init.
        ResetPosition();

        Player input = ReInput.players.GetPlayer(0);
        input.AddInputEventDelegate(UpdateTimeScale, UpdateLoopType.Update, k_actionTimeScale);
        input.AddInputEventDelegate(UpdateFocal, UpdateLoopType.Update, k_actionFocal);
        input.AddInputEventDelegate(ToggleBoost, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleBoost);
        input.AddInputEventDelegate(ShowHUD, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleHUD);
        input.AddInputEventDelegate(SwitchMode, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleMode);
        input.AddInputEventDelegate(Reset, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionReset);
        input.AddInputEventDelegate(NextTarget, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionNextTarget);
        input.AddInputEventDelegate(PrevTarget, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionPrevTarget);
        input.AddInputEventDelegate(MoveX, UpdateLoopType.Update, k_actionMoveX);
        input.AddInputEventDelegate(MoveZ, UpdateLoopType.Update, k_actionMoveZ);
        input.AddInputEventDelegate(Roll, UpdateLoopType.Update, k_actionRoll);
        input.AddInputEventDelegate(Yaw, UpdateLoopType.Update, k_actionYaw);
        input.AddInputEventDelegate(Pitch, UpdateLoopType.Update, k_actionPitch);

        // Created on each Init and destroyed in Exit, so every activation gets a new HUD.
        m_hudCanvas = Instantiate<Canvas>(m_hudCanvasPrefab);

        return true;
    }

    protected override void AutoUpdate(float dt)
    {
        if(Target != null)
        {
            if(m_followTarget)
            {
                // Following keeps the camera at m_offset in the target's frame, so it moves and
                // turns with the target.
                transform.position = Target.TransformPoint(m_offset);
            }

            if(m_lookAtTarget)
            {
                // Looking replaces, each frame, any rotation set by the input handlers.
                transform.LookAt(Target);
            }
        }
    }

    protected override void Exit()
    {
        Player input = ReInput.players.GetPlayer(0);
        // Each removal repeats the arguments of its matching add in Init.
        input.RemoveInputEventDelegate(UpdateTimeScale, UpdateLoopType.Update, k_actionTimeScale);
        input.RemoveInputEventDelegate(UpdateFocal, UpdateLoopType.Update, k_actionFocal);
        input.RemoveInputEventDelegate(ToggleBoost, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleBoost);
        input.RemoveInputEventDelegate(ShowHUD, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleHUD);
        input.RemoveInputEventDelegate(SwitchMode, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionToggleMode);
        input.RemoveInputEventDelegate(Reset, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionReset);
        input.RemoveInputEventDelegate(NextTarget, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionNextTarget);
        input.RemoveInputEventDelegate(PrevTarget, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, k_actionPrevTarget);
        input.RemoveInputEventDelegate(MoveX, UpdateLoopType.Update, k_actionMoveX);
        input.RemoveInputEventDelegate(MoveZ, UpdateLoopType.Update, k_actionMoveZ);
        input.RemoveInputEventDelegate(Roll, UpdateLoopType.Update, k_actionRoll);
        input.RemoveInputEventDelegate(Yaw, UpdateLoopType.Update, k_actionYaw);
        input.RemoveInputEventDelegate(Pitch, UpdateLoopType.Update, k_actionPitch);

        // Restores the default values, not the ones in force before Init.
        Time.fixedDeltaTime = k_defaultFixedDeltaTime;
        Time.timeScale = 1.0f;

        if(m_hudCanvas != null)
        {
            Destroy(m_hudCanvas.gameObject);
        }
    }

    /// <summary>
    /// Shows the HUD whenever the camera object is enabled, whatever the HUD toggle last set;
    /// OnDisable hides it.
    /// </summary>
    private void OnEnable()
    {
        if(m_hudCanvas != null)
        {
            m_hudCanvas.enabled = true;
        }
    }

    private void OnDisable()
    {
        if(m_hudCanvas != null)
        {
            m_hudCanvas.enabled = false;
        }            
    }

    /// <summary>
    /// Restores the serialized offset and puts the camera there, looking at the target.
    /// </summary>
    private void ResetPosition()
    {
        m_offset = m_defaultOffset;
        // m_defaultOffset is in target-local space, like m_offset.
        transform.position = Target.TransformPoint(m_offset);
        transform.LookAt(Target);
    }
}
