/*
 * Lets the editor add boost-pad modifiers to track spline sections, slide them along or across a
 * section, and delete them. Move buttons set m_currentDirection and unbake the selected modifier;
 * DoUpdate then calls UpdateMoving every frame until release, which bakes it back. Each frame
 * UpdateSelecting highlights the modifier under the cursor, and OnSelect turns that highlight into
 * a selection or falls back to spline selection. m_selectedSections holds a pair of sections
 * joined at a helper point, so a modifier can pass from one to the other. Leaving the tool bakes
 * the selection and destroys modifiers that report Invalid.
 */
using UnityEngine;
using Rewired;

//------------------------------------------------------------------------
public class TrackEditorModifiersTool : TrackEditorSplinePointSelectTool
{
    //------------------------------------------------------------------------
    enum EDirection
    {
        /// <summary>
        /// None means no move button is held, so DoUpdate skips UpdateMoving; the other values pick
        /// which ratio UpdateMoving changes and which way.
        /// </summary>
        None,
        Left,
        Right,
        Up,
        Down
    }

    //------------------------------------------------------------------------
    [SerializeField]
    private LayerMask m_modifiersLayerMask = new LayerMask();

    /// <summary>
    /// The X values set movement across the section width: GetTimedValue returns metres, and
    /// UpdateMoving divides them by the width at the modifier's position to get a ratio.
    /// </summary>
    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("X-axis move low precision step in meters")]
    private float m_xMoveLowPrecisionStep = 2.0f; // 2 meters

    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("X-axis move high precision speed in meters per second")]
    private float m_xMoveHighPrecisionSpeed = 5.0f;  // 5 meters per second

    /// <summary>
    /// The Y values set movement along the section: UpdateMoving divides the metres by the section
    /// Length, so a 2 m step on a 40 m section adds 0.05.
    /// </summary>
    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("Y-axis move low precision step in meters")]
    private float m_yMoveLowPrecisionStep = 2.0f; // 2 meters

    [SerializeField]
    [Range(0.0f, 20.0f)]
    [Tooltip("Y-axis move high precision speed in meters per second")]
    private float m_yMoveHighPrecisionSpeed = 5.0f;  // 5 meters per second

    /// <summary>
    /// Instantiated for each new boost pad; its Renderer bounds extents also size the overlap box
    /// that decides whether the new pad is valid.
    /// </summary>
    [SerializeField]
    private TrackEditorTrackModifier m_modifierEditorPrefab = null;

    [SerializeField]
    private TrackModifier m_boostPadPrefab = null;

    //------------------------------------------------------------------------
    private EDirection m_currentDirection = EDirection.None;

    /// <summary>
    /// m_currentYRatio is the along-length ratio (Coordinates.x, first argument of
    /// RefreshModifierPosition); m_currentXRatio is the across-width ratio (Coordinates.y), kept
    /// between 0.1 and 0.9.
    /// </summary>
    private float m_currentXRatio = 0.0f;
    private float m_currentYRatio = 0.0f;

    /// <summary>
    /// The section the selected modifier is placed on; set by SelectModifier and OnAddBoostPad, and
    /// swapped to the other member of m_selectedSections when a move crosses a helper end.
    /// </summary>
    private TrackEditorSplineSection m_currentSection = null;

    /// <summary>
    /// When SelectModifier fills it, slot 0 is the section ending at the helper point and slot 1
    /// the section starting at it; RefreshCurrentSections fills it in selection order instead.
    /// </summary>
    private TrackEditorSplineSection[] m_selectedSections = new TrackEditorSplineSection[2];

    /// <summary>
    /// At most one modifier is highlighted and one selected; HighlightModifier and SelectModifier
    /// keep each one's flag in step with these fields.
    /// </summary>
    private TrackEditorTrackModifier m_highlightedModifier = null;
    private TrackEditorTrackModifier m_selectedModifier = null;

    //------------------------------------------------------------------------
    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        // Every move direction pairs a press handler with the shared OnStopMoveModifier, so
        // releasing any move button ends whichever move is running.
        RegisterButtonInput(RewiredActions.Editor_MoveModifierUp, InputActionEventType.ButtonJustPressed, OnStartMoveModifierUp);
        RegisterButtonInput(RewiredActions.Editor_MoveModifierUp, InputActionEventType.ButtonJustReleased, OnStopMoveModifier);

        RegisterButtonInput(RewiredActions.Editor_MoveModifierDown, InputActionEventType.ButtonJustPressed, OnStartMoveModifierDown);
        RegisterButtonInput(RewiredActions.Editor_MoveModifierDown, InputActionEventType.ButtonJustReleased, OnStopMoveModifier);

        RegisterButtonInput(RewiredActions.Editor_MoveModifierLeft, InputActionEventType.ButtonJustPressed, OnStartMoveModifierLeft);
        RegisterButtonInput(RewiredActions.Editor_MoveModifierLeft, InputActionEventType.ButtonJustReleased, OnStopMoveModifier);

        RegisterButtonInput(RewiredActions.Editor_MoveModifierRight, InputActionEventType.ButtonJustPressed, OnStartMoveModifierRight);
        RegisterButtonInput(RewiredActions.Editor_MoveModifierRight, InputActionEventType.ButtonJustReleased, OnStopMoveModifier);

        // Adding and deleting fire on short presses only.
        RegisterButtonInput(RewiredActions.Editor_AddBoostPad, InputActionEventType.ButtonJustShortPressed, OnAddBoostPad);

        RegisterButtonInput(RewiredActions.Editor_Delete, InputActionEventType.ButtonJustShortPressed, OnDeleteModifier);
    }

    //------------------------------------------------------------------------
    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnStartMoveModifierUp);
        UnregisterButtonInput(OnStartMoveModifierDown);
        UnregisterButtonInput(OnStartMoveModifierLeft);
        UnregisterButtonInput(OnStartMoveModifierRight);
        UnregisterButtonInput(OnStopMoveModifier);
        UnregisterButtonInput(OnAddBoostPad);
        UnregisterButtonInput(OnDeleteModifier);
    }

    //------------------------------------------------------------------------
    protected override string GetToolName()
    {
        return "ModifiersTool";
    }

    //------------------------------------------------------------------------
    protected override void DoUpdate()
    {
        base.DoUpdate();

        // Movement runs only while a move button is held.
        if( m_currentDirection != EDirection.None )
        {
            UpdateMoving();
        }
    }

    //------------------------------------------------------------------------
    protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
    {
        base.DoOnEnter(firstTool, isFirstToolWithinGroup);

        // Fills m_selectedSections from the selection held when the tool becomes active;
        // OnAddBoostPad returns early unless both slots are set.
        RefreshCurrentSections();
    }

    //------------------------------------------------------------------------
    protected override void DoOnLeave()
    {
        base.DoOnLeave();

        // A modifier unbaked by a move still in progress is baked back before the selection is
        // dropped.
        if (m_selectedModifier != null)
        {
            m_selectedModifier.BakeToTrack();
        }

        HighlightModifier(null);
        SelectModifier(null);

        // Scans every modifier in the scene: any reporting Invalid is unbaked from the track and
        // destroyed.
        TrackEditorTrackModifier[] modifiers = FindObjectsOfType<TrackEditorTrackModifier>();

        for (int i = 0; i < modifiers.Length; ++i)
        {
            if (modifiers[i].Invalid)
            {
                modifiers[i].UnbakeFromTrack();
                Destroy(modifiers[i].gameObject);
            }
        }
    }
        
    //------------------------------------------------------------------------
    public override void OnSelect(InputActionEventData inputData)
    {
        // Ignored while the tool is suspended or selection is locked.
        if (Suspended || LockSelection)
            return;

        // A click on a highlighted modifier selects it and clears the highlight; any other click
        // drops the modifier selection, runs base spline selection and rebuilds the section pair.
        if (m_highlightedModifier != null)
        {
            SelectModifier(m_highlightedModifier);
            HighlightModifier(null);
        }
        else
        {
            SelectModifier(null);
            base.OnSelect(inputData);

            RefreshCurrentSections();
        }
    }

    //------------------------------------------------------------------------
    void OnStartMoveModifierUp(InputActionEventData inputData)
    {
        // The modifier is unbaked while it moves; StartTimedValue starts the timing that
        // GetTimedValue reads in UpdateMoving.
        m_currentDirection = EDirection.Up;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.UnbakeFromTrack();
        }

        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStartMoveModifierDown(InputActionEventData inputData)
    {
        // Same as Up, but UpdateMoving lowers the along-length ratio.
        m_currentDirection = EDirection.Down;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.UnbakeFromTrack();
        }

        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStartMoveModifierLeft(InputActionEventData inputData)
    {
        // Same pattern, lowering the across-width ratio.
        m_currentDirection = EDirection.Left;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.UnbakeFromTrack();
        }

        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStartMoveModifierRight(InputActionEventData inputData)
    {
        // Same pattern, raising the across-width ratio.
        m_currentDirection = EDirection.Right;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.UnbakeFromTrack();
        }

        StartTimedValue();
    }

    //------------------------------------------------------------------------
    void OnStopMoveModifier(InputActionEventData inputData)
    {
        // Clearing the direction stops UpdateMoving; baking stores the modifier at its new place
        // on the track.
        m_currentDirection = EDirection.None;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.BakeToTrack();
        }
    }

    //------------------------------------------------------------------------
    private void OnAddBoostPad(InputActionEventData inputData)
    {
        // Needs both sections of the pair.
        if (m_selectedSections[0] == null || m_selectedSections[1] == null)
            return;

        // xRatio goes first to ComputeModifierPosition and RefreshModifierPosition (the
        // along-length ratio, here 1); yRatio 0.5 places the pad in the middle of the width.
        float xRatio =  1;
        float yRatio =  0.5f;

        // If slot 0 begins with a helper point the pad goes on slot 1; otherwise it goes on slot
        // 0.
        TrackEditorSplineSection section = m_selectedSections[0].FirstPoint.IsHelper ? m_selectedSections[1] : m_selectedSections[0];
        if (xRatio > 0)
        {
            Vector3 extents = m_modifierEditorPrefab.GetComponent<Renderer>().bounds.extents;

            Vector3 modifierPosition;
            Quaternion modifierRotation;
            section.ComputeModifierPosition(xRatio, yRatio, out modifierPosition, out modifierRotation);

            // Valid only when no collider on the modifier layer overlaps a box of the prefab's
            // renderer extents at the computed position and rotation.
            bool isValid = !Physics.CheckBox( modifierPosition, m_modifierEditorPrefab.GetComponent<Renderer>().bounds.extents, modifierRotation, m_modifiersLayerMask);

            TrackEditorTrackModifier modifier = Instantiate(m_modifierEditorPrefab);
            // Parenting to the spline keeps the modifier in the spline's hierarchy.
            modifier.transform.parent = TrackSpline.transform;

            modifier.TrackSpline = TrackSpline;
            modifier.Section = section;
            modifier.Coordinates = new Vector2(xRatio, yRatio);
            modifier.SetValidity( isValid );

            m_currentSection = section;
            m_currentSection.RefreshModifierPosition(modifier, xRatio, yRatio);

            // Baked at once as a BoostPad at its stored Coordinates.
            modifier.BakeToTrack(modifier.Section, TrackModifier.EModifierType.BoostPad, modifier.Coordinates);

            // Selecting it also loads the move ratios from Coordinates and moves the camera to it.
            SelectModifier(modifier);           
        }        
    }

    //------------------------------------------------------------------------
    private void OnDeleteModifier(InputActionEventData inputData)
    {
        if (m_selectedModifier != null)
        {            
            // Asks for confirmation first; DoDeleteModifier is the callback passed for the
            // confirming answer.
            UiManager.Instance.ShowMessageBox(Player, "This will delete the selected modifier. Are you sure?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, DoDeleteModifier, null, null);
        }
    }

    //------------------------------------------------------------------------
    private void DoDeleteModifier()
    {
        // Unbaking comes before Destroy. Unity destroys at frame end, so SelectModifier can still
        // clear the Selected flag on the object.
        m_selectedModifier.UnbakeFromTrack();
        Destroy(m_selectedModifier.gameObject);

        SelectModifier(null);
    }

    //------------------------------------------------------------------------    
    private void RefreshCurrentSections()
    {
        // Clears both slots, then copies sections from SelectedItems into them in selection order,
        // skipping other item types.
        m_selectedSections[0] = null;
        m_selectedSections[1] = null;

        int sectionCount = 0;
        for (int i = 0; i < SelectedItems.Count; ++i)
        {
            if (SelectedItems[i] is TrackEditorSplineSection)
            {
                m_selectedSections[sectionCount] = SelectedItems[i] as TrackEditorSplineSection;
                sectionCount++;
            }
        }
    }

    //------------------------------------------------------------------------
    private void UpdateMoving()
    {
        // Does nothing without a selected modifier, though the direction stays set until release.
        if (m_selectedModifier == null)
            return;

        bool hasValue = false;
        float move = 0.0f;
        float currentSectionLength = m_currentSection.Length;

        switch(m_currentDirection)
        {
            case EDirection.Up:
            {
                // Up raises the along ratio, capped at 1.
                hasValue = GetTimedValue(m_yMoveLowPrecisionStep, m_yMoveHighPrecisionSpeed, true, out move);
                if (hasValue)
                {
                    float moveRatio = move / m_currentSection.Length;

                    m_currentYRatio = Mathf.Min( 1.0f, m_currentYRatio + moveRatio );
                    // Reaching 1 on a section that ends at a helper point moves the modifier to
                    // the other section of the pair at ratio 0, so it carries on past the joint.
                    if (m_currentSection.LastPoint.IsHelper && (m_currentYRatio == 1))
                    {
                        m_currentSection = (m_currentSection == m_selectedSections[0]) ? m_selectedSections[1] : m_selectedSections[0];
                        m_currentYRatio = 0;
                    }
                }

                break;
            }

            case EDirection.Down:
            {
                hasValue = GetTimedValue(m_yMoveLowPrecisionStep, m_yMoveHighPrecisionSpeed, true, out move);
                if (hasValue)
                {
                    float moveRatio = move / m_currentSection.Length;
                    // Down mirrors Up: floor at 0, and at 0 on a section starting at a helper it
                    // moves to the other section at ratio 1.
                    m_currentYRatio = Mathf.Max(0, m_currentYRatio - moveRatio);

                    if (m_currentSection.FirstPoint.IsHelper && (m_currentYRatio == 0))
                    {
                        m_currentSection = (m_currentSection == m_selectedSections[0]) ? m_selectedSections[1] : m_selectedSections[0];
                        m_currentYRatio = 1;
                    }
                }
                break;
            }

            case EDirection.Left:
            {
                hasValue = GetTimedValue(m_xMoveLowPrecisionStep, m_xMoveHighPrecisionSpeed, true, out move);
                if (hasValue)
                {
                    // Section length and width are in "world" metrics. Convert back to a ratio before moving
                    float moveRatio = move / m_currentSection.ComputeWidthAtPosition(m_selectedModifier.transform.position);

                    // Left lowers the across ratio; e.g. a 2 m step at a 10 m width subtracts 0.2.
                    // The 0.1 floor keeps the pad off the edge.
                    m_currentXRatio = Mathf.Max(0.1f, m_currentXRatio - moveRatio);
                }
                break;
            }

            case EDirection.Right:
            {
                hasValue = GetTimedValue(m_xMoveLowPrecisionStep, m_xMoveHighPrecisionSpeed, true, out move);
                if (hasValue)
                {
                    // Section length and width are in "world" metrics. Convert back to a ratio before moving
                    float moveRatio = move / m_currentSection.ComputeWidthAtPosition(m_selectedModifier.transform.position);

                    // Right raises it, capped at 0.9 for the opposite edge.
                    m_currentXRatio = Mathf.Min(0.9f, m_currentXRatio + moveRatio);
                }
                
                break;
            }

        }

        // Along-length ratio first, across-width second, matching the order of Coordinates.x and
        // Coordinates.y.
        m_currentSection.RefreshModifierPosition(m_selectedModifier, m_currentYRatio, m_currentXRatio);
    }

    //------------------------------------------------------------------------
    protected override void UpdateSelecting()
    {
        if (Suspended)
            return;

        // A joystick uses the virtual cursor position; any other controller uses the mouse
        // position.
        TrackEditorTrackModifier modifier = (Player.controllers.GetLastActiveController().type == ControllerType.Joystick) ? GetModifierUnderPos(CursorPosition) : GetModifierUnderCursor();
        HighlightModifier(modifier);

        // Base hover selection runs only when no modifier is under the cursor, so modifiers take
        // priority over spline items.
        if (modifier == null)
        {
            base.UpdateSelecting();
        }
    }

    //------------------------------------------------------------------------
    private void HighlightModifier(TrackEditorTrackModifier modifier)
    {
        // Skips repeated calls with the same modifier; otherwise clears the old flag before
        // setting the new one.
        if (m_highlightedModifier == modifier)
            return;

        if (m_highlightedModifier != null)
        {
            m_highlightedModifier.Highlighted = false;
        }

        m_highlightedModifier = modifier;

        if (m_highlightedModifier != null)
        {
            m_highlightedModifier.Highlighted = true;
        }
    }

    //------------------------------------------------------------------------
    private void SelectModifier(TrackEditorTrackModifier modifier)
    {
        // Same as HighlightModifier, but for the selection.
        if (m_selectedModifier == modifier)
            return;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.Selected = false;
        }

        m_selectedModifier = modifier;

        if (m_selectedModifier != null)
        {
            m_selectedModifier.Selected = true;
            // Loads the move state from the modifier: Coordinates.x becomes the along ratio and
            // Coordinates.y the across ratio.
            m_currentSection = m_selectedModifier.Section;
            m_currentXRatio = m_selectedModifier.Coordinates.y;
            m_currentYRatio = m_selectedModifier.Coordinates.x;

            // Rebuilds the pair around the helper point: (left neighbour, current) if the section
            // starts at a helper, (current, right neighbour) if it ends at one; otherwise the pair
            // is left unchanged.
            if (m_currentSection.FirstPoint.IsHelper)
            {
                m_selectedSections[0] = m_currentSection.LeftNeighbour as TrackEditorSplineSection;
                m_selectedSections[1] = m_currentSection;
            }
            else if(m_currentSection.LastPoint.IsHelper)
            {
                m_selectedSections[0] = m_currentSection;
                m_selectedSections[1] = m_currentSection.RightNeighbour as TrackEditorSplineSection;
            }            

            // Moves the camera to the modifier, passing 50 as the last argument when ZoomValue is
            // above 100 and -1 otherwise.
            Camera.StartMoveTo(m_selectedModifier.transform.position, OnCameraTransitionBegin, OnCameraTransition, OnCameraTransitionEnd, (Camera.ZoomValue > 100.0f) ? 50.0f : -1.0f);
        }
    }

    //------------------------------------------------------------------------
    private TrackEditorTrackModifier GetModifierUnderCursor()
    {
        // Mouse picking.
        return GetModifierUnderPos(Input.mousePosition);
    }

    //------------------------------------------------------------------------
    protected TrackEditorTrackModifier GetModifierUnderPos(Vector3 pos)
    {
        // Casts an unbounded ray from the editor camera through the screen point, hitting only the
        // modifier layer; returns the hit object's modifier component, or null when nothing is
        // hit.
        Ray cameraRay = Camera.Camera.ScreenPointToRay(pos);

        RaycastHit hit;
        if (Physics.Raycast(cameraRay, out hit, float.PositiveInfinity, m_modifiersLayerMask))
        {
            return hit.transform.gameObject.GetComponent<TrackEditorTrackModifier>();
        }

        return null;
    }


}
