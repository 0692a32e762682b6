/*
 * Moves highlighted spline points and sections with the cursor or gamepad, and raises or lowers
 * items with elevation buttons. Holding select for 0.1 s calls OnStartMoving, which pauses section
 * collider updates, locks selection and calls StartMove on each item; DoUpdate then drives
 * UpdateMoving until release runs OnStopMoving. UpdateMoving turns cursor motion into a world
 * offset, limits it to the axes allowed by m_moveDirection, applies grid snapping when one point
 * is moved, clamps it by each item's global limits, and moves every item by the same offset.
 * Elevation steps through GetTimedValue, and a static flag switches grid snapping on or off.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;

//------------------------------------------------------------------------
public class TrackEditorMoveTool : TrackEditorSplinePointSelectTool
{
    /// <summary>
    /// Step and speed are passed to GetTimedValue with the sign of m_elevationDir.
    /// </summary>
    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("Elevation low precision step in meters")]
    private float m_elevationLowPrecisionStep = 2.0f; // 2 meters

    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("Elevation high precision speed in meters per second")]
    private float m_elevationHighPrecisionSpeed = 5.0f;  // 5 meters per second

    /// <summary>
    /// Only one mode runs per frame: DoUpdate checks m_isMoving first.
    /// </summary>
    private bool m_isMoving = false;
    private bool m_isElevating = false;
    /// <summary>
    /// +1 raises, -1 lowers; it multiplies both step and speed.
    /// </summary>
    private float m_elevationDir = 0.0f;

    /// <summary>
    /// While a gamepad moves a single point, both timers grow by frame time and are compared with
    /// 0.4 s to build the snap requests; each resets to 0 when its snapped flag turns true.
    /// </summary>
    private float m_snapToPrevDirTimer = 0.0f;
    private bool m_snappedToPrevDir = false;
    private float m_snapToNextDirTimer = 0.0f;
    private bool m_snappedToNextDir = false;

    /// <summary>
    /// m_prevMovePosition is the screen position the next movement is measured from;
    /// m_prevMoveDirection adds up each frame's offset and is reset to zero when a move starts.
    /// </summary>
    private Vector3 m_prevMovePosition = Vector3.zero;
    private Vector3 m_prevMoveDirection = Vector3.zero;
    /// <summary>
    /// Axis constraint for UpdateMoving: All2D by default and for the shortcut; the elevation
    /// handlers set ElevationUp or ElevationDown, and OnStopElevate sets All2D again.
    /// </summary>
    private TrackEditorSelectable.EMoveDirection m_moveDirection = TrackEditorSelectable.EMoveDirection.All2D;

    /// <summary>
    /// The gamepad-driven position of a single moved point before snapping, so grid snapping does
    /// not stop the stick's input from building up.
    /// </summary>
    private Vector3 m_unsnappedBrushPos = Vector3.zero;

    //------------------------------------------------------------------------
    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        // Select must be held 0.1 s to start a move, and the release after that stops it, so a
        // shorter press does not start a move.
        RegisterButtonInput(RewiredActions.Editor_Select, InputActionEventType.ButtonPressedForTime, OnStartMovingShortcut, new object[] { 0.1f });
        RegisterButtonInput(RewiredActions.Editor_Select, InputActionEventType.ButtonPressedForTimeJustReleased, OnStopMovingShortcut, new object[] { 0.1f });

        // Each elevation button starts on press; both releases share OnStopElevate.
        RegisterButtonInput(RewiredActions.Editor_ElevateUp, InputActionEventType.ButtonJustPressed, OnStartElevateUp);
        RegisterButtonInput(RewiredActions.Editor_ElevateUp, InputActionEventType.ButtonJustReleased, OnStopElevate);
        RegisterButtonInput(RewiredActions.Editor_ElevateDown, InputActionEventType.ButtonJustPressed, OnStartElevateDown);
        RegisterButtonInput(RewiredActions.Editor_ElevateDown, InputActionEventType.ButtonJustReleased, OnStopElevate);

        // A short press toggles grid snapping.
        RegisterButtonInput(RewiredActions.Editor_SnapToGrid, InputActionEventType.ButtonJustShortPressed, OnSnapToGrid);
    }

    //------------------------------------------------------------------------
    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnStartMovingShortcut);
        UnregisterButtonInput(OnStopMovingShortcut);
        UnregisterButtonInput(OnStartElevateUp);
        UnregisterButtonInput(OnStartElevateDown);
        UnregisterButtonInput(OnStopElevate);
        UnregisterButtonInput(OnSnapToGrid);
    }

    //------------------------------------------------------------------------
    protected override string GetToolName()
    {
        return "MoveTool";
    }

    //------------------------------------------------------------------------
    protected override void DoUpdate()
    {
        base.DoUpdate();

        // Moving takes priority over elevating.
        if (m_isMoving)
        {
            UpdateMoving(GetCursorScreenPos());
        }
        else if(m_isElevating)
        {
            UpdateElevating();
        }
    }

    //------------------------------------------------------------------------
    protected void ApplyPositionConstraints(ref Vector3 pos, Vector3 prevSnappedPos, int pointIndex, bool snapToPrevDir, ref bool snappedToPrevDir, bool snapToNextDir, ref bool snappedToNextDir)
    {
        // Rounds x and z to the nearest grid multiple and keeps y. E.g. grid 10, pos (23, y, 7)
        // snaps to (20, y, 10), about 4.24 away, which is under 5, so it is taken. Otherwise pos
        // falls back to prevSnappedPos, so the point waits until it is near a grid node.
        if (m_snapToGrid)
        {
            float gridSize = Camera.GridCellSize;

            Vector3 snappedPos = new Vector3(Mathf.Round(pos.x / gridSize) * gridSize, pos.y, Mathf.Round(pos.z / gridSize) * gridSize);
            if (Vector3.Distance(pos, snappedPos) < gridSize * 0.5f)
            {
                pos = snappedPos;
            }
            else
            {
                pos = prevSnappedPos;
            }
        }
        
        // Global limits are applied whether or not snapping is on, after it.
        ApplyGlobalLimitsConstraints(ref pos);
    }

    //------------------------------------------------------------------------
    private void UpdateMoving(Vector3 cursorScreenPos)
    {
        // Starts from the gamepad's world direction; for a mouse, GetGridDirection replaces it
        // below.
        Vector3 moveWorldDirection = m_gamepadMoveWorldDirection;
        // Acts only when the cursor is more than sqrt(40), about 6.3 units, from
        // m_prevMovePosition; smaller motions leave everything untouched.
        if ((cursorScreenPos - m_prevMovePosition).sqrMagnitude > 40.0f)
        {
            if( Player.controllers.GetLastActiveController().type == ControllerType.Mouse )
            {
                GetGridDirection(ref moveWorldDirection, m_prevMovePosition, cursorScreenPos);
                // Drops the minor axis when the other is more than four times larger, e.g. (8, 1)
                // becomes (8, 0), so mouse drags lock to one grid axis.
                if(Mathf.Abs(moveWorldDirection.x) > Mathf.Abs(moveWorldDirection.y) * 4)
                {
                    moveWorldDirection.y = 0;
                }
                if(Mathf.Abs(moveWorldDirection.y) > Mathf.Abs(moveWorldDirection.x) * 4)
                {
                    moveWorldDirection.x = 0;
                }
            }

            // All2D keeps the horizontal plane, Left/Right keep only x, Up/Down keep only z, and
            // elevation replaces the vector with GetVerticalDirection.
            switch(m_moveDirection)
            {
                case TrackEditorSelectable.EMoveDirection.All2D:
                {
                    moveWorldDirection.y = 0.0f;
                    break;
                }
                case TrackEditorSelectable.EMoveDirection.Left:
                case TrackEditorSelectable.EMoveDirection.Right:
                {
                    moveWorldDirection.y = 0.0f;
                    moveWorldDirection.z = 0.0f;
                    break;
                }

                case TrackEditorSelectable.EMoveDirection.Up:
                case TrackEditorSelectable.EMoveDirection.Down:
                {
                    moveWorldDirection.x = 0.0f;
                    moveWorldDirection.y = 0.0f;
                    break;
                }

                case TrackEditorSelectable.EMoveDirection.ElevationUp:
                case TrackEditorSelectable.EMoveDirection.ElevationDown:
                {
                    GetVerticalDirection(ref moveWorldDirection, m_prevMovePosition, cursorScreenPos);
                    break;
                }

            }

            m_prevMoveDirection += moveWorldDirection;            

            // Only for single point selection:
            if (HighlightedItems.Count == 1 && HighlightedItems[0] is TrackEditorSplinePoint &&
               m_moveDirection != TrackEditorSelectable.EMoveDirection.ElevationDown && m_moveDirection != TrackEditorSelectable.EMoveDirection.ElevationUp)
            {
                // Mouse: constrains the point's target, with its current position as the fallback,
                // then recomputes the offset from the result. The next threshold check is measured
                // from the point's own screen position, with z copied from the cursor so only x
                // and y count.
                if(Player.controllers.GetLastActiveController().type == ControllerType.Mouse)
                {
                    // One throwaway flag serves both snapped outputs, since the mouse path keeps
                    // no snap state.
                    bool dummy = false;

                    Vector3 newPos = HighlightedItems[0].transform.position + moveWorldDirection;
                    ApplyPositionConstraints(ref newPos, HighlightedItems[0].transform.position, (HighlightedItems[0] as TrackEditorSplinePoint).PointIndex, true, ref dummy, true, ref dummy);
                    moveWorldDirection = newPos - HighlightedItems[0].transform.position;

                    m_prevMovePosition = Camera.Camera.WorldToScreenPoint(newPos);
                    m_prevMovePosition.z = cursorScreenPos.z;

                    m_unsnappedBrushPos = HighlightedItems[0].transform.position + moveWorldDirection;
                }
                else if(m_gamepadMoveWorldDirection.sqrMagnitude > 0.01f)
                {
                    // Only a stick deflection with squared length above 0.01 moves the point.
                    m_snapToPrevDirTimer += Time.deltaTime;
                    m_snapToNextDirTimer += Time.deltaTime;

                    m_unsnappedBrushPos += m_gamepadMoveWorldDirection;

                    TrackEditorSplinePoint brushPoint = HighlightedItems[0] as TrackEditorSplinePoint;
                    // The points two neighbour steps to the left and right give the reference
                    // directions for snapping.
                    TrackEditorSplinePoint prevPoint = HighlightedItems[0].LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint;
                    TrackEditorSplinePoint nextPoint = HighlightedItems[0].RightNeighbour.RightNeighbour as TrackEditorSplinePoint;

                    // prevRightDir is the side vector at prevPoint. isPosLeft tells which side of
                    // it the moved point lies on, and isMoveDirForward whether the stick pushes
                    // further toward that side; the same is done for nextPoint.
                    Vector3 prevRightDir = Vector3.Cross(prevPoint.Direction.normalized, prevPoint.Normal.normalized);
                    bool isPosLeft = Vector3.Dot((brushPoint.transform.position + m_gamepadMoveWorldDirection - prevPoint.transform.position).normalized, prevRightDir) > 0;
                    bool isMoveDirForward = Vector3.Dot(isPosLeft ? prevRightDir : -prevRightDir, m_gamepadMoveWorldDirection.normalized) > 0;

                    Vector3 nextRightDir = Vector3.Cross(nextPoint.Direction.normalized, nextPoint.Normal.normalized);
                    bool isPosRight = Vector3.Dot((brushPoint.transform.position + m_gamepadMoveWorldDirection - nextPoint.transform.position).normalized, nextRightDir) > 0;
                    bool isMoveDirNext = Vector3.Dot(isPosRight ? nextRightDir : -nextRightDir, m_gamepadMoveWorldDirection.normalized) > 0;

                    bool prevSnappedState = m_snappedToPrevDir;
                    bool nextSnappedState = m_snappedToNextDir;
                    Vector3 newPos = m_unsnappedBrushPos;
                    // A snap request holds unless the stick moves outward on that side and its
                    // timer has reached 0.4 s.
                    ApplyPositionConstraints(ref newPos, brushPoint.transform.position, brushPoint.PointIndex,
                                             !isMoveDirForward || m_snapToPrevDirTimer < 0.4f, 
                                             ref m_snappedToPrevDir,
                                             !isMoveDirNext || m_snapToNextDirTimer < 0.4f, 
                                             ref m_snappedToNextDir);

                    moveWorldDirection = newPos - HighlightedItems[0].transform.position;

                    m_prevMovePosition = Camera.Camera.WorldToScreenPoint(newPos);
                    m_prevMovePosition.z = cursorScreenPos.z;

                    // A timer resets only when its snapped flag goes from false to true.
                    if (prevSnappedState != m_snappedToPrevDir && m_snappedToPrevDir)
                        m_snapToPrevDirTimer = 0;
                    if (nextSnappedState != m_snappedToNextDir && m_snappedToNextDir)
                        m_snapToNextDirTimer = 0;
                }
            }
            else
            {
                // For several items or elevation, the reference follows the cursor directly.
                m_prevMovePosition = cursorScreenPos;
            }

            // Each item may shrink the shared offset to stay inside its limits, and all are
            // clamped before any moves, so every item moves by the same final amount and they keep
            // their layout.
            for (int i = 0; i < HighlightedItems.Count; ++i)
            {
                HighlightedItems[i].ApplyDirGlobalLimitsConstraints(ref moveWorldDirection);
            }

            for (int i = 0; i < HighlightedItems.Count; ++i )
            {
                HighlightedItems[i].Move(moveWorldDirection);
            }

            // Cleared again in OnStopMoving.
            IgnoreClick = true;

        }
    }

    //------------------------------------------------------------------------
    private void UpdateElevating()
    {
        float move;
        // E.g. lowering passes -2 m and -5 m/s with the defaults; nothing moves in frames where
        // GetTimedValue returns false.
        if (m_isElevating && GetTimedValue(m_elevationLowPrecisionStep * m_elevationDir, m_elevationHighPrecisionSpeed * m_elevationDir, true, out move))
        {
            // Vector2.up * move cast to Vector3 gives (0, move, 0), a purely vertical offset.
            Vector2 elevateWorldDirection = Vector2.up * move;

            Vector3 elevateWorldDir3D = (Vector3)elevateWorldDirection;
            // OperateOnSelected picks the selected items or the highlighted ones; clamping all
            // before moving any keeps a common offset, as in UpdateMoving.
            List<TrackEditorSelectable> itemsList = OperateOnSelected ? SelectedItems : HighlightedItems;
            for (int i = 0; i < itemsList.Count; ++i)
            {
                itemsList[i].ApplyDirGlobalLimitsConstraints(ref elevateWorldDir3D);
            }

            for (int i = 0; i < itemsList.Count; ++i)
            {
                itemsList[i].Move(elevateWorldDir3D);
            }
        }
    }

    //------------------------------------------------------------------------
    protected void OnStartMovingShortcut(InputActionEventData inputData)
    {
        if (Suspended)
            return;

        // The hold shortcut always moves in the horizontal plane.
        m_moveDirection = TrackEditorSelectable.EMoveDirection.All2D;
        OnStartMoving(m_moveDirection);        
    }

    //------------------------------------------------------------------------
    protected void OnStopMovingShortcut(InputActionEventData inputData)
    {
        if (Suspended)
            return;

        OnStopMoving();
    }


    //------------------------------------------------------------------------
    public void OnStartMoving(TrackEditorSelectable.EMoveDirection direction)
    {
        // Guards against starting twice; a move begins only if something is highlighted.
        if (m_isMoving || Suspended)
            return;

        m_isMoving = (HighlightedItems.Count > 0);

        if (m_isMoving)
        {
            // Collider updates stay paused for the whole drag; OnStopMoving turns them back on and
            // refreshes render points.
            foreach (TrackEditorSplineSection section in TrackSpline.Sections)
            {
                section.SuspendColliderUpdate = true;
            }

            // For a single point, direction markers are shown on the two reference points
            // UpdateMoving snaps against.
            if (HighlightedItems.Count == 1 && HighlightedItems[0] is TrackEditorSplinePoint)
            {
                (HighlightedItems[0].LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).ShowDirection = true;
                (HighlightedItems[0].RightNeighbour.RightNeighbour as TrackEditorSplinePoint).ShowReverseDirection = true;
            }

            // The first movement is measured from the cursor's position at the start.
            m_prevMovePosition = GetCursorScreenPos();
            m_prevMoveDirection = Vector3.zero;

            foreach (TrackEditorSelectable selectable in HighlightedItems)
            {
                selectable.StartMove();
            }

            // Selected items are suspended until OnStopMoving resumes them.
            foreach (TrackEditorSelectable selectable in SelectedItems)
            {
                selectable.Suspended = true;
            }

            // Locks selection during the drag; a joystick also hides its cursor until the move
            // ends.
            LockSelection = true;
            if( Player.controllers.GetLastActiveController().type == ControllerType.Joystick )
            {
                ShowCursor(false);
            }

            // The unsnapped brush starts at the first highlighted item.
            m_unsnappedBrushPos = HighlightedItems[0].transform.position;
        }
    }

    //------------------------------------------------------------------------
    public void OnStopMoving()
    {
        if (Suspended)
            return;

        // Clears move state and the locks set in OnStartMoving.
        m_isMoving = false;
        IgnoreClick = false;

        LockSelection = false;

        foreach (TrackEditorSelectable selectable in HighlightedItems)
        {
            selectable.StopMove();
        }

        foreach (TrackEditorSelectable selectable in SelectedItems)
        {
            selectable.Suspended = false;
        }

        // Hides the direction markers shown in OnStartMoving.
        if (HighlightedItems.Count == 1 && HighlightedItems[0] is TrackEditorSplinePoint)
        {
            (HighlightedItems[0].LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).ShowDirection = false;
            (HighlightedItems[0].RightNeighbour.RightNeighbour as TrackEditorSplinePoint).ShowReverseDirection = false;
        }

        foreach (TrackEditorSplineSection section in TrackSpline.Sections)
        {
            section.SuspendColliderUpdate = false;
            // Restores the colliders paused during the drag and rebuilds render points once, now
            // that positions are final.
            section.RefreshRenderPoints(false, true, false, false);
        }

        if (Player.controllers.GetLastActiveController().type == ControllerType.Joystick && HighlightedItems.Count > 0)
        {
            // In a multi-item move, the cursor goes to a helper end of a selected section.
            Vector3 cursorPos = HighlightedItems[0].transform.position;
            // Of the highlighted sections, the last helper end found wins, and a LastPoint helper
            // wins over a FirstPoint helper on the same section.
            if (HighlightedItems.Count > 1)
            {
                foreach (TrackEditorSelectable selectable in HighlightedItems)
                {
                    if (selectable is TrackEditorSplineSection)
                    {
                        if ((selectable as TrackEditorSplineSection).FirstPoint.IsHelper)
                        {
                            cursorPos = (selectable as TrackEditorSplineSection).FirstPoint.transform.position;
                        }
                        if ((selectable as TrackEditorSplineSection).LastPoint.IsHelper)
                        {
                            cursorPos = (selectable as TrackEditorSplineSection).LastPoint.transform.position;
                        }
                    }
                }
            }
            // Puts the joystick cursor back over the chosen item and shows it again.
            CursorPosition = Camera.Camera.WorldToScreenPoint(cursorPos);
            ShowCursor(true);
        }

        // Runs selection again with empty event data so selection matches the moved items.
        OnSelect(new InputActionEventData());
    }

    //------------------------------------------------------------------------
    void OnStartElevateUp(InputActionEventData inputData)
    {
        // Same pattern as for lowering: mark elevating, set the sign, start each item's move and
        // restart the timed value.
        m_isElevating = true;
        m_elevationDir = 1.0f;
        m_moveDirection = TrackEditorSelectable.EMoveDirection.ElevationUp;

        List<TrackEditorSelectable> itemsList = OperateOnSelected ? SelectedItems : HighlightedItems;

        foreach (TrackEditorSelectable selectable in itemsList)
        {
            selectable.StartMove();
        }

        // Starts the timing that GetTimedValue reads in UpdateElevating.
        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStartElevateDown(InputActionEventData inputData)
    {
        m_isElevating = true;
        // Same as raising, but with a negative sign.
        m_elevationDir = -1.0f;
        m_moveDirection = TrackEditorSelectable.EMoveDirection.ElevationDown;

        List<TrackEditorSelectable> itemsList = OperateOnSelected ? SelectedItems : HighlightedItems;

        foreach (TrackEditorSelectable selectable in itemsList)
        {
            selectable.StartMove();
        }

        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStopElevate(InputActionEventData inputData)
    {
        // Picks the item list again at release, refreshes render points around each item, then
        // ends its move.
        m_isElevating = false;
        m_moveDirection = TrackEditorSelectable.EMoveDirection.All2D;

        List<TrackEditorSelectable> itemsList = OperateOnSelected ? SelectedItems : HighlightedItems;

        foreach (TrackEditorSelectable selectable in itemsList)
        {
            selectable.RefreshRenderPointsAround(false, true, false);
            selectable.StopMove();
        }
    }

    /// <summary>
    /// Static, so every MoveTool instance shares one setting and it stays the same when tools are
    /// switched.
    /// </summary>
    private static bool m_snapToGrid = false;

    private void OnSnapToGrid(InputActionEventData inputData)
    {
        m_snapToGrid = !m_snapToGrid;
    }
}
