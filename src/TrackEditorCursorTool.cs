/*
 * Drives an on-screen UI cursor for gamepad users and exposes a camera-relative world move vector
 * for subclasses. Axis callbacks add screen-space motion into m_gamepadMoveCameraDirection.
 * DoUpdate applies that motion to the cursor, clamped to the camera's pixel rect, clears it, and
 * recomputes the world move vector from the stick. Switching to the mouse hides the cursor, and
 * switching to the gamepad shows it, copying the position across in each direction.
 */
using Rewired;
using UnityEngine;

[RequireComponent(typeof(MenuInputHandler))]
public abstract class TrackEditorCursorTool : TrackEditorTool
{
    [SerializeField]
    private GameObject m_cursorPrefab = null;

    private const float m_gamepadMoveSlowWorldSpeed = 100f;
    private const float m_gamepadMoveFastWorldSpeed = 300f;

    private const float m_gamepadMoveSlowScreenSpeed = 200f;
    private const float m_gamepadMoveFastScreenSpeed = 500f;

    private GameObject m_cursor = null;

    protected Vector3 m_gamepadMoveCameraDirection = Vector3.zero;
    protected Vector3 m_gamepadMoveWorldDirection = Vector3.zero;

    public bool KeepCursorWorldPos { get; set; }
    public Vector3 CursorWorldPosition { get; set; }
    protected Vector3 m_cursorWorldPos = Vector3.zero;

    /// <summary>
    /// Static and private to this class, so both speeds persist across instances but stay separate
    /// from the brush tool's own speed.
    /// </summary>
    private static float m_gamepadWorldSpeed = m_gamepadMoveSlowWorldSpeed;
    private static float m_gamepadScreenSpeed = m_gamepadMoveSlowScreenSpeed;

    private MenuInputHandler m_inputHandler;

    public Vector3 CursorPosition
    {
        get { return m_cursor.transform.position; }
        set { m_cursor.transform.position = value; }
    }

    protected override string GetToolName()
    {
        return "CursorTool";
    }

    protected override void DoOnEnter(bool isStartupTool, bool isFirstToolWithinGroup)
    {
        m_inputHandler = GetComponent<MenuInputHandler>();

        if (m_cursorPrefab == null || m_inputHandler == null)
        {
            Debug.LogError("Invalid member in cursor tool.");
            return;
        }

        m_cursor = Instantiate<GameObject>(m_cursorPrefab);
        // Parented under the editor panel and started at screen center. It is visible only if a
        // joystick was the last active controller.
        m_cursor.GetComponent<RectTransform>().SetParent(Canvas.transform.Find("Panel/EditorPanel"));
        m_cursor.transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
        m_cursor.gameObject.SetActive(Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick);

        // Subscribed on each enter and unsubscribed on leave.
        m_inputHandler.OnSwitchToJoystick += OnSwitchToGamepadInput;
        m_inputHandler.OnSwitchToMouse += OnSwitchToMouseInput;
    }

    protected override void DoOnLeave()
    {
        m_inputHandler.OnSwitchToJoystick -= OnSwitchToGamepadInput;
        m_inputHandler.OnSwitchToMouse -= OnSwitchToMouseInput;
        Destroy(m_cursor);
        m_cursor = null;
    }

    protected override void DoUpdate()
    {
        // Runs before the clear below, so motion added by the axis callbacks since the previous
        // reset is applied once and then discarded.
        UpdateCursorPosition();

        m_gamepadMoveCameraDirection = Vector3.zero;
        m_gamepadMoveWorldDirection = Vector3.zero;
        float speed;
        if (!Suspended && GetTimedValue(0f, m_gamepadWorldSpeed, false, out speed))
        {
            Vector2 inputDir = Player.GetAxis2D(RewiredActions.Editor_MoveHorizontal, RewiredActions.Editor_MoveVertical);
            Vector3 cameraForwardXZ = Camera.transform.TransformDirection(Vector3.forward);
            cameraForwardXZ.y = 0.0f;
            cameraForwardXZ = cameraForwardXZ.normalized;
            Vector3 cameraRightXZ = new Vector3(cameraForwardXZ.z, 0.0f, -cameraForwardXZ.x);
            // Stored for subclasses; this class moves the cursor only in screen space.
            m_gamepadMoveWorldDirection = (inputDir.x * cameraRightXZ + inputDir.y * cameraForwardXZ).normalized * speed;
        }
    }

    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        RegisterButtonInput(RewiredActions.Editor_MoveVertical, Rewired.InputActionEventType.Axis, OnGamepadMoveVertical);
        RegisterButtonInput(RewiredActions.Editor_MoveHorizontal, Rewired.InputActionEventType.Axis, OnGamepadMoveHorizontal);
        RegisterButtonInput(RewiredActions.Editor_ToggleCursorSpeed, Rewired.InputActionEventType.ButtonJustPressed, OnToggleCursorSpeed);
    }

    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnGamepadMoveVertical);
        UnregisterButtonInput(OnGamepadMoveHorizontal);
        UnregisterButtonInput(OnToggleCursorSpeed);
    }

    protected override Vector3 GetCursorScreenPos()
    {
        // With a joystick, the virtual cursor stands in for the mouse position.
        return Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick ? m_cursor.transform.position : base.GetCursorScreenPos();
    }

    protected override void OnCameraTransitionBegin()
    {
        base.OnCameraTransitionBegin();

        if (KeepCursorWorldPos)
        {
            // KeepCursorWorldPos makes the cursor stay over CursorWorldPosition during a camera
            // transition. The position is captured here and re-projected to screen on each
            // transition step. The flag is cleared at the end, so it applies to one transition
            // only.
            m_cursorWorldPos = CursorWorldPosition;
        }
    }

    protected override void OnCameraTransition()
    {
        base.OnCameraTransition();

        if (KeepCursorWorldPos)
        {
            m_cursor.transform.position = Camera.Camera.WorldToScreenPoint(m_cursorWorldPos);
        }
    }

    protected override void OnCameraTransitionEnd()
    {
        base.OnCameraTransitionEnd();

        if (KeepCursorWorldPos)
        {
            KeepCursorWorldPos = false;
        }
    }

    private void OnGamepadMoveVertical(Rewired.InputActionEventData inputData)
    {
        float speed;
        if (!Suspended && GetTimedValue(0f, m_gamepadScreenSpeed, false, out speed))
        {
            // Screen-pixel motion scaled by the axis value; several events before the next update
            // add together.
            m_gamepadMoveCameraDirection += Vector3.up * speed * inputData.GetAxis();
        }
    }

    private void OnGamepadMoveHorizontal(Rewired.InputActionEventData inputData)
    {
        float speed;
        if (!Suspended && GetTimedValue(0f, m_gamepadScreenSpeed, false, out speed))
        {
            m_gamepadMoveCameraDirection += Vector3.right * speed * inputData.GetAxis();
        }
    }

    protected virtual void OnSwitchToMouseInput(ControllerType previousType)
    {
        if (ReInput.controllers.GetLastActiveController().type == ControllerType.Joystick)
        {
            // Warps the system mouse to the virtual cursor, truncated to whole pixels, so the
            // pointer appears where the gamepad left it.
            ProMouse.Instance.SetCursorPosition((int)CursorPosition.x, (int)CursorPosition.y);
        }
        m_cursor.gameObject.SetActive(false);
    }

    protected virtual void OnSwitchToGamepadInput(ControllerType previousController)
    {
        if (previousController != ControllerType.Joystick)
        {
            // When coming from a non-joystick device, the virtual cursor starts where the mouse
            // was.
            m_cursor.transform.position = ProMouse.Instance.GetLocalMousePosition();
        }
        m_cursor.gameObject.SetActive(true);
    }

    private void OnToggleCursorSpeed(Rewired.InputActionEventData inputData)
    {
        m_gamepadScreenSpeed = (m_gamepadScreenSpeed == m_gamepadMoveSlowScreenSpeed) ? m_gamepadMoveFastScreenSpeed : m_gamepadMoveSlowScreenSpeed;
        // One button toggles the screen speed and the world speed together.
        m_gamepadWorldSpeed = (m_gamepadWorldSpeed == m_gamepadMoveSlowWorldSpeed) ? m_gamepadMoveFastWorldSpeed : m_gamepadMoveSlowWorldSpeed;
    }

    /// <summary>
    /// The null check lets this be called while no cursor exists, before DoOnEnter or after
    /// DoOnLeave.
    /// </summary>
    protected void ShowCursor(bool show)
    {
        if (m_cursor != null)
        {
            m_cursor.gameObject.SetActive(show);
        }
    }

    private void UpdateCursorPosition()
    {
        if (Player.controllers.GetLastActiveController().type != Rewired.ControllerType.Mouse)
        {
            m_cursor.transform.position = m_cursor.transform.position + m_gamepadMoveCameraDirection;
            // Any non-mouse controller moves the cursor. X and Y are clamped to the camera's pixel
            // rect, for example 0 to 1920 for a full-width 1920-pixel camera, and Z is kept.
            m_cursor.transform.position = new Vector3(Mathf.Clamp(m_cursor.transform.position.x, Camera.Camera.pixelRect.x, Camera.Camera.pixelRect.x + Camera.Camera.pixelRect.width), Mathf.Clamp(m_cursor.transform.position.y, Camera.Camera.pixelRect.y, Camera.Camera.pixelRect.y + Camera.Camera.pixelRect.height), m_cursor.transform.position.z);
        }
    }
}
