/*
 * Moves a world-space brush that subclasses use as a placement point. The mouse drives it to the
 * grid position under the cursor, and the gamepad stick moves it along the camera's ground plane.
 * Each frame DoUpdate builds the gamepad move vector, then UpdateBrushPosition applies it. Every
 * new position passes through ApplyPositionConstraints for optional grid snapping and global
 * limits. The brush object exists only between DoOnEnter and DoOnLeave.
 */
using UnityEngine;

public abstract class TrackEditorBrushTool : TrackEditorTool
{
    [SerializeField]
    private GameObject m_brushPrefab = null;

    private const float m_gamepadMoveSlowWorldSpeed = 100f;
    private const float m_gamepadMoveFastWorldSpeed = 300f;

    private GameObject m_brush = null;

    protected TrackEditorSplinePoint m_lastOverlappedPoint = null;

    private Vector3 m_mousePos = Vector3.zero;
    private Vector3 m_gamepadMoveDirection = Vector3.zero;

    /// <summary>
    /// Raw gamepad position, kept apart from the brush transform because snapping may hold the
    /// brush at its previous cell. The raw value keeps advancing until it lands within half a cell
    /// of a grid point, so small stick moves add up instead of being lost.
    /// </summary>
    private Vector3 m_unsnappedBrushPos = Vector3.zero;
    private float m_lastSnapTime = 0f;
    private float m_snapTimer = 0f;
    private float m_snapSpeedMultiplier = 1f;
    protected float m_snapToDirTimer = 0f;
    protected bool m_snappedToDir = false;

    private Vector3 m_savedSnappedPos = Vector3.zero;

    /// <summary>
    /// Static, so the chosen speed and snap mode are shared by all brush tools and survive leaving
    /// and re-entering a tool.
    /// </summary>
    private static float m_gamepadWorldSpeed = m_gamepadMoveSlowWorldSpeed;
    protected static bool m_snapToGrid = false;

    protected Vector3 BrushPosition
    {
        get { return m_brush.transform.position; }
        // Also resets the raw accumulator, so the next gamepad move continues from this point
        // instead of from an old raw position.
        set
        {
            m_brush.transform.position = value;
            m_unsnappedBrushPos = value;
        }
    }

    protected override string GetToolName()
    {
        return "BrushTool";
    }

    protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
    {
        if(m_brushPrefab == null)
        {
            Debug.LogError("Invalid member in brush tool.");
            return;
        }

        Vector3 startPos = new Vector3(0, m_defaultTrackHeight, 0);

        m_brush = Instantiate<GameObject>(m_brushPrefab);
        m_brush.transform.parent = this.transform;
        // Starts four grid cells along +X from the origin, at the default track height.
        m_brush.transform.position = startPos + Vector3.right * Camera.GridCellSize * 4;
        m_unsnappedBrushPos = m_brush.transform.position;

        // Recorded so the first update does not treat the cursor as having moved.
        m_mousePos = Input.mousePosition;
    }

    protected override void DoOnLeave()
    {
        Destroy(m_brush);
        m_brush = null;
    }

    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        RegisterButtonInput(RewiredActions.Editor_ToggleCursorSpeed, Rewired.InputActionEventType.ButtonJustPressed, OnToggleBrushSpeed);
        RegisterButtonInput(RewiredActions.Editor_SnapToGrid, Rewired.InputActionEventType.ButtonJustPressed, OnSnapToGrid);
    }

    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnToggleBrushSpeed);
        UnregisterButtonInput(OnSnapToGrid);
    }

    protected override void DoUpdate()
    {
        m_gamepadMoveDirection = Vector3.zero;
        float speed;
        if (!Suspended && GetTimedValue(0f, m_gamepadWorldSpeed * m_snapSpeedMultiplier, false, out speed))
        {
            Vector2 inputDir = Player.GetAxis2D(RewiredActions.Editor_MoveHorizontal, RewiredActions.Editor_MoveVertical);
            Vector3 cameraForwardXZ = Camera.transform.TransformDirection(Vector3.forward);
            cameraForwardXZ.y = 0.0f;
            cameraForwardXZ = cameraForwardXZ.normalized;
            // The flattened forward is rotated 90 degrees about Y, so (0,0,1) gives (1,0,0). The
            // sum is normalized and then scaled, so any nonzero stick tilt moves at the full
            // speed.
            Vector3 cameraRightXZ = new Vector3(cameraForwardXZ.z, 0.0f, -cameraForwardXZ.x);
            m_gamepadMoveDirection = (inputDir.x * cameraRightXZ + inputDir.y * cameraForwardXZ).normalized * speed;
        }

        UpdateBrushPosition();
    }

    private void UpdateBrushPosition()
    {
        if(Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Mouse)
        {
            // m_mousePos is only updated once the 0.4-pixel threshold is passed, so slow drift
            // accumulates until it crosses it.
            if (Vector3.Distance(Input.mousePosition, m_mousePos) > 0.4f)
            {
                Vector3 brushGridPos = Vector3.zero;
                if (GetGridPositionUnderCursor(ref brushGridPos))
                {
                    bool bSnappedToDir = false;
                    m_brush.transform.position = ApplyPositionConstraints(brushGridPos, m_brush.transform.position, (brushGridPos - m_brush.transform.position).normalized, false, true, ref bSnappedToDir);
                    m_unsnappedBrushPos = m_brush.transform.position;
                }
                m_mousePos = Input.mousePosition;
            }
        }
        else
        {
            if (m_gamepadMoveDirection.sqrMagnitude > 0.01f)
            {
                m_snapToDirTimer += Time.deltaTime;

                m_unsnappedBrushPos += m_gamepadMoveDirection;

                Vector3 normal = Vector3.Cross(TrackSpline.PrevPoint.Direction.normalized, TrackSpline.PrevPoint.Normal.normalized); 

                // bRight is true when the next position lies on the positive side of the previous
                // point's side axis. m_crossedDir, a local variable, is true when the move heads
                // further out on that same side.
                bool bRight = Vector3.Dot((m_brush.transform.position + m_gamepadMoveDirection - TrackSpline.PrevPoint.transform.position).normalized, normal) > 0f;

                bool m_crossedDir = Vector3.Dot(bRight ? normal : -normal, m_gamepadMoveDirection.normalized) > 0f;

                bool wasSnapped = m_snappedToDir;
                m_brush.transform.position = ApplyPositionConstraints(m_unsnappedBrushPos, m_brush.transform.position, m_gamepadMoveDirection.normalized, true, !m_crossedDir || m_snapToDirTimer < 0.4f, ref m_snappedToDir);
                if (wasSnapped == false && m_snappedToDir == true)
                {
                    m_snapToDirTimer = 0f;
                }
            }
        }
    }

    /// <summary>
    /// With snapping on, X and Z round to the nearest grid corner while Y is kept, and the result
    /// is accepted only within half a cell; otherwise prevSnappedPos is kept. With a 10-unit cell,
    /// (12, y, 3) rounds to (10, y, 0) at about 3.6, under 5, so it snaps. (13, y, 4) is exactly 5
    /// away, so the brush stays put.
    /// </summary>
    private Vector3 ApplyPositionConstraints(Vector3 pos, Vector3 prevSnappedPos, Vector3 dir, bool checkOverlapping, bool snapToPreviousDir, ref bool snappedToPreviousDir)
    {
        if (!m_snapToGrid)
        {
            return pos;
        }

        float gridSize = Camera.GridCellSize;

        Vector3 snappedPos = prevSnappedPos;

        Vector3 nearestPos = new Vector3(Mathf.Round(pos.x / gridSize) * gridSize, pos.y, Mathf.Round(pos.z / gridSize) * gridSize);
        if (Vector3.Distance(pos, nearestPos) < (gridSize * 0.5f))
        {
            snappedPos = nearestPos;
        }

        Vector3 valiatedPos = snappedPos;

        snappedToPreviousDir = false;

        Vector3 prevPointPos = TrackSpline.PrevPoint.Position;
        Vector3 prevPointDir = TrackSpline.PrevPoint.Direction;

        Vector3 prevPointBrushDir = (pos - prevPointPos).normalized;

        TrackEditorSplinePoint prevPoint = null;
        // The last control point is the one ignored. On overlap with any other point, the gamepad
        // path drops the snap and uses the raw position.
        bool prevOverlapping = IsOverlappingPoint(valiatedPos, TrackSpline.ControlPoints[TrackSpline.ControlPoints.Count - 1], ref prevPoint);

        if (checkOverlapping && prevOverlapping)
        {
            Vector3 prevPointSourcePos = prevPoint.transform.position;
            valiatedPos = pos;
        }

        ApplyGlobalLimitsConstraints(ref valiatedPos);
        return valiatedPos;
    }

    /// <summary>
    /// Returns the first non-helper spline point, other than ignorePoint, within 16 units of pos.
    /// The first control point counts only when the list holds exactly three points. With no hit,
    /// overlappedPoint stays as passed.
    /// </summary>
    private bool IsOverlappingPoint(Vector3 pos, TrackEditorSelectable ignorePoint, ref TrackEditorSplinePoint overlappedPoint)
    {
        foreach (TrackEditorSelectable point in TrackSpline.ControlPoints)
        {
            if (point != ignorePoint && point.IsHelper == false && point is TrackEditorSplinePoint && Vector3.Distance(point.transform.position, pos) < 16f)
            {
                if (point != TrackSpline.ControlPoints[0] || TrackSpline.ControlPoints.Count == 3)
                {
                    overlappedPoint = point as TrackEditorSplinePoint;
                    return true;
                }
            }
        }
        return false;
    }

    private void OnToggleBrushSpeed(Rewired.InputActionEventData inputData)
    {
        m_gamepadWorldSpeed = (m_gamepadWorldSpeed == m_gamepadMoveSlowWorldSpeed) ? m_gamepadMoveFastWorldSpeed : m_gamepadMoveSlowWorldSpeed;
    }

    private void OnSnapToGrid(Rewired.InputActionEventData inputData)
    {
        m_snapToGrid = !m_snapToGrid;
        m_snapSpeedMultiplier = m_snapToGrid ? 1.0f : 1.0f;
    }
}
