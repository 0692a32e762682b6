/*
 * Fixed integer ids for input actions and input maps used with the Rewired input library, grouped
 * by category, so code can name an action instead of a raw number. Each action constant carries an
 * ActionIdFieldInfo attribute holding its category and display text, but callers pass only the
 * int. These are const, so their values are copied into every referencing assembly at compile
 * time: a renumbering needs those callers rebuilt, and each value must match the id of the same
 * action in the Rewired input configuration.
 */
using Rewired.Dev;

/// <summary>
/// All 93 action ids here are distinct, but they are neither contiguous nor in source order. Values
/// run from 0 to 106 with gaps such as 7, 26, 27 and 41, so looping over a numeric range does not
/// visit only actions.
/// </summary>
public static class RewiredActions {
    /// <summary>
    /// Default category: the start button, and Default_Move, whose display text covers mouse or
    /// joystick movement under a single id.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Default", friendlyName="Start button")] public const int Default_Start = 6;
    [ActionIdFieldInfo(categoryName="Default", friendlyName="Any movement, mouse or joystick")] public const int Default_Move = 42;
    /// <summary>
    /// The Assignment category shares its name with RewiredMaps.Assignment, but the numbers are
    /// unrelated: 57 is an action id and 10 is a map id.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Assignment", friendlyName="Join a game")] public const int Assignment_JoinGame = 57;
    /// <summary>
    /// These four Menu actions have no category prefix, so RewiredActions.Cancel is the menu cancel
    /// (12), not Editor_Cancel (46) or GenericDialog_Cancel (48). Menu_Previous and Menu_Next below
    /// do carry the prefix.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Vertical")] public const int Vertical = 9;
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Horizontal")] public const int Horizontal = 10;
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Submit")] public const int Submit = 11;
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Cancel")] public const int Cancel = 12;
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Previous")] public const int Menu_Previous = 59;
    [ActionIdFieldInfo(categoryName="Menu", friendlyName="Next")] public const int Menu_Next = 60;
    /// <summary>
    /// Gameplay ids use 0 to 5 plus 8 and are listed out of numeric order: Turn is 2 and Slide is
    /// 3, although they appear after Boost (4) and Camera (5).
    /// </summary>
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Accelerate")] public const int Gameplay_Accelerate = 0;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Brake")] public const int Gameplay_Brake = 1;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Boost")] public const int Gameplay_Boost = 4;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Camera")] public const int Gameplay_Camera = 5;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Turn")] public const int Gameplay_Turn = 2;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Slide")] public const int Gameplay_Slide = 3;
    [ActionIdFieldInfo(categoryName="Gameplay", friendlyName="Respawn")] public const int Gameplay_Respawn = 8;
    /// <summary>
    /// Marketing ids fill 13 to 25 with no gaps. MoveFast is 20 even though it is listed between
    /// the move and look entries, so the look entries 15 to 19 come numerically right after
    /// MoveVertical.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="MoveHorizontal")] public const int Marketing_MoveHorizontal = 13;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="MoveVertical")] public const int Marketing_MoveVertical = 14;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="MoveFast")] public const int Marketing_MoveFast = 20;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="LookHorizontal")] public const int Marketing_LookHorizontal = 15;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="LookVertical")] public const int Marketing_LookVertical = 16;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="LookRoll")] public const int Marketing_LookRoll = 17;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="TimeScale")] public const int Marketing_TimeScale = 18;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="Focal")] public const int Marketing_Focal = 19;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="ShowHUD")] public const int Marketing_ShowHUD = 21;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="SwitchCamera")] public const int Marketing_SwitchCamera = 22;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="ResetCamera")] public const int Marketing_ResetCamera = 23;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="NextTarget")] public const int Marketing_NextTarget = 24;
    [ActionIdFieldInfo(categoryName="Marketing", friendlyName="PrevTarget")] public const int Marketing_PrevTarget = 25;
    /// <summary>
    /// Editor ids fall between 28 and 106 but interleave with other categories. For example,
    /// Default_Move (42) and Assignment_JoinGame (57) sit inside that span.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Select a track point or section")] public const int Editor_Select = 29;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Cancel an action")] public const int Editor_Cancel = 46;
    /// <summary>
    /// These four entries share one display text yet remain separate ids: 28, 39, 40 and 96. Each
    /// must be read through its own constant.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move a track point or section")] public const int Editor_MoveVertical = 28;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move a track point or section")] public const int Editor_MoveHorizontal = 39;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move a track point or section")] public const int Editor_MouseMoveX = 40;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move a track point or section")] public const int Editor_MouseMoveY = 96;
    /// <summary>
    /// Elevate and rotate pairs interleave (ElevateUp 30, RotateLeft 31, ElevateDown 32,
    /// RotateRight 33), so the two halves of a pair are not always consecutive numbers.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Raise a point or section")] public const int Editor_ElevateUp = 30;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Lower a point or section")] public const int Editor_ElevateDown = 32;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Rotate a point to the left")] public const int Editor_RotateLeft = 31;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Rotate a point to the right")] public const int Editor_RotateRight = 33;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Twist a point or section to the left")] public const int Editor_TwistLeft = 34;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Twist a point or section to the right")] public const int Editor_TwistRight = 35;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Change camera")] public const int Editor_Camera = 36;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Toggle the preset browser")] public const int Editor_PresetBrowser = 37;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Snap point to the start plane")] public const int Editor_Snap = 38;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Delete a track point")] public const int Editor_Delete = 43;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Split a section in 2")] public const int Editor_SplitSection = 44;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Cut and redraw a section")] public const int Editor_CutSection = 45;
    /// <summary>
    /// Tool and top menu navigation ids. No constant here uses 54 or 55, so TopMenuExit is 56.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Go to the left tool button")] public const int Editor_ToolMenuLeft = 51;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Go to the right tool button")] public const int Editor_ToolMenuRight = 52;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Focus the top menu")] public const int Editor_FocusTopMenu = 53;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Exit the top menu")] public const int Editor_TopMenuExit = 56;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Focus on the preset browser")] public const int Editor_FocusPresetBrowser = 58;
    /// <summary>
    /// Undo is 71 and FinalizeTrack is 73, while 72 belongs to PresetBrowser_Back: another case of
    /// categories sharing a numeric span.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Undo action")] public const int Editor_Undo = 71;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Finalize track or section")] public const int Editor_FinalizeTrack = 73;
    /// <summary>
    /// Camera controls are spread over 36, 75 to 81 and 97 to 101. ZoomIn and ZoomOut (78, 79) are
    /// distinct actions from ZoomWithMouse (81).
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Rotate the camera horizontally")] public const int Editor_RotateCameraHorizontal = 75;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Rotate the camera vertically")] public const int Editor_RotateCameraVertical = 76;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Zoom in on selected element")] public const int Editor_ZoomIn = 78;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Zoom out of selected element")] public const int Editor_ZoomOut = 79;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Start rotating the camera with the mouse")] public const int Editor_RotateCameraWithMouse = 80;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Zoom with the mouse")] public const int Editor_ZoomWithMouse = 81;
    /// <summary>
    /// From 84 to 95 the Editor ids run without gaps: curve, slope, modifier moves (up, down, left,
    /// right as 88 to 91), boost pad, width and play.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Increase track curvature")] public const int Editor_CurveUp = 84;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Decrease track curvature")] public const int Editor_CurveDown = 85;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Increase slope of selected item")] public const int Editor_SlopeUp = 86;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Decrease slope of selected item")] public const int Editor_SlopeDown = 87;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move the current modifier up")] public const int Editor_MoveModifierUp = 88;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move the current modifier down")] public const int Editor_MoveModifierDown = 89;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move the current modifier left")] public const int Editor_MoveModifierLeft = 90;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Move the current modifier right")] public const int Editor_MoveModifierRight = 91;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Add a boost pad to the track")] public const int Editor_AddBoostPad = 92;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Increase the track s width")] public const int Editor_IncreaseTrackWidth = 93;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Decrease the track s width")] public const int Editor_DecreaseTrackWidth = 94;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Play the current track")] public const int Editor_PlayTrack = 95;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Pan the camera up")] public const int Editor_PanCameraUp = 97;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Pan the camera down")] public const int Editor_PanCameraDown = 98;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Pan the camera left")] public const int Editor_PanCameraLeft = 99;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Pan the camera right")] public const int Editor_PanCameraRight = 100;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Change between camera rotation and pan modes")] public const int Editor_ToggleCameraMode = 101;
    /// <summary>
    /// PlayTrack_QuickTest (102) is a separate action from PlayTrack (95) despite the shared
    /// prefix. The ids 101 to 106 continue directly after the pan ids 97 to 100.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Launch a quick test on the current track")] public const int Editor_PlayTrack_QuickTest = 102;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Toggle high precision mode")] public const int Editor_HighPrecision = 103;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Keep slope of current point flat")] public const int Editor_FlattenSlope = 104;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Toggle low high gamepad cursor speed")] public const int Editor_ToggleCursorSpeed = 105;
    [ActionIdFieldInfo(categoryName="Editor", friendlyName="Snap point to grid")] public const int Editor_SnapToGrid = 106;
    /// <summary>
    /// GenericDialog ids form the consecutive block 47 to 50, and their display text repeats the
    /// constant names.
    /// </summary>
    [ActionIdFieldInfo(categoryName="GenericDialog", friendlyName="GenericDialog_Ok")] public const int GenericDialog_Ok = 47;
    [ActionIdFieldInfo(categoryName="GenericDialog", friendlyName="GenericDialog_Cancel")] public const int GenericDialog_Cancel = 48;
    [ActionIdFieldInfo(categoryName="GenericDialog", friendlyName="GenericDialog_OptionalAction1")] public const int GenericDialog_OptionalAction1 = 49;
    [ActionIdFieldInfo(categoryName="GenericDialog", friendlyName="GenericDialog_OptionalAction2")] public const int GenericDialog_OptionalAction2 = 50;
    /// <summary>
    /// Preset browser ids are scattered: scaling uses 64 and 83, and twisting uses 65 and 82. Each
    /// direction must be checked through its own constant rather than found by adding one to its
    /// partner.
    /// </summary>
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Scale up the preset")] public const int PresetBrowser_ScalePresetUp = 64;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Scale down the preset")] public const int PresetBrowser_ScalePresetDown = 83;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Twist the preset to the left")] public const int PresetBrowser_TwistPresetLeft = 65;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Twist the preset to the left")] public const int PresetBrowser_TwistPresetRight = 82;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Mirror current preset")] public const int PresetBrowser_MirrorPreset = 66;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Validate selected preset")] public const int PresetBrowser_ValidatePreset = 69;
    [ActionIdFieldInfo(categoryName="Preset browser", friendlyName="Back")] public const int PresetBrowser_Back = 72;
}

/// <summary>
/// Input map ids, numbered 0 to 10 with no gaps. They are a separate number space from
/// RewiredActions, so Editor = 4 here and Gameplay_Boost = 4 there refer to different things.
/// </summary>
public static class RewiredMaps {
    public const int Default = 0;
    public const int Menu = 1;
    public const int Gameplay = 2;
    public const int Marketing = 3;
    public const int Editor = 4;
    /// <summary>
    /// ItemListBox, TextInputBox, MessageBox, VirtualKeyboard and EditorTopMenu have no matching
    /// action category in RewiredActions. The GenericDialog and Preset browser actions have no map
    /// constant of their own name.
    /// </summary>
    public const int ItemListBox = 5;
    public const int TextInputBox = 6;
    public const int MessageBox = 7;
    public const int VirtualKeyboard = 8;
    public const int EditorTopMenu = 9;
    public const int Assignment = 10;
}
