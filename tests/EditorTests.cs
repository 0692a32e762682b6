using System;
using System.IO;
using System.Linq;
using Rewired;
using UnityEngine;
using Xunit;

/// <summary>
/// The track editor as SceneDirector starts it, built through the host's Editor builder, driven the
/// way its tools take input: the mouse position and the system player's Rewired actions.
/// </summary>
public class EditorTests : EngineTest
{
    private readonly TrackManager m_manager;
    private readonly TrackEditor m_editor;
    private readonly TrackEditorSpline m_spline;
    private readonly int m_system;
    private readonly Controller m_mouse;

    public EditorTests()
    {
        m_manager = Tracks.TrackManager();
        Canvas canvas = Ui.Canvas("Canvas");
        Dialogs.Build(canvas.transform);
        Dialogs.BuildLoadingScreen(canvas.transform);
        EngineHost.Step();

        // The mouse is the system player's last active controller once it moves.
        m_system = ReInput.players.GetSystemPlayer().id;
        InputHost.MouseMoved();
        m_mouse = ReInput.controllers.GetLastActiveController();
        MoveMouse(new Vector3(960, 540, 0));

        m_editor = UnityEngine.Object.Instantiate(Editor.Prefab());
        m_editor.TrackManager = m_manager;
        m_spline = UnityEngine.Object.FindObjectOfType<TrackEditorSpline>();
        // The draw group starts the track at its first update, and the start's sections at the next.
        EngineHost.Step(2);

        // The snap toggles are static, as the tools keep them between tool switches.
        SetStatic(typeof(TrackEditorMoveTool), "m_snapToGrid", false);
        SetStatic(typeof(TrackEditorBrushTool), "m_snapToGrid", false);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void DrawingPointByPointElevatesFlattensUndoesAndClosesTheLoop()
    {
        // The track starts at the default height, the next point follows the brush.
        WaitForCamera();
        Near(new Vector3(0, 200, 0), m_spline.ControlPoints[0].transform.position);

        Vector3 a = new Vector3(0, 200, 120);
        PointAt(a);
        Near(a, m_spline.LastPoint.transform.position);
        Click();
        WaitForCamera();

        // Back on the first point so soon, the loop stays open.
        PointAt(m_spline.ControlPoints[0].transform.position);
        Assert.False(m_spline.Loop);

        // Raised by 2 m steps, the point leans its normal; flattened, it keeps it up.
        Vector3 b = new Vector3(0, 200, 240);
        PointAt(b);
        Hold(RewiredActions.Editor_ElevateUp, 40);
        Assert.Equal(208.0f, m_spline.LastPoint.transform.position.y, 3);
        Assert.True(Vector3.Angle(Vector3.up, m_spline.LastPoint.Normal) > 1.0f);
        InputHost.SetButton(m_system, RewiredActions.Editor_FlattenSlope, true);
        EngineHost.Step(61);
        Near(Vector3.up, m_spline.LastPoint.Normal.normalized);
        Click();
        InputHost.SetButton(m_system, RewiredActions.Editor_FlattenSlope, false);
        WaitForCamera();

        // Undo takes the last point off again: the point before follows the brush.
        Vector3 c = new Vector3(120, 208, 240);
        PointAt(c);
        Click();
        WaitForCamera();
        Assert.Equal(8, m_spline.CurveCount);
        Hold(RewiredActions.Editor_Undo, 20);
        Assert.Equal(6, m_spline.CurveCount);
        WaitForCamera();
        c = new Vector3(150, 208, 240);
        PointAt(c);
        Click();
        WaitForCamera();
        Vector3 d = new Vector3(120, 208, 0);
        PointAt(d);
        Click();
        WaitForCamera();

        // Back on the first point, the loop closes; a click on a loop ends the drawing.
        PointAt(m_spline.ControlPoints[0].transform.position);
        Assert.True(m_spline.Loop);
        Click();
        EngineHost.Step();

        Assert.IsType<TrackEditorMoveTool>(m_editor.CurrentTool);
        Assert.Equal(10, m_spline.CurveCount);
        Vector3[] points = MainPoints();
        Assert.Equal(5, points.Length);
        Near(new Vector3(0, 200, 0), points[0]);
        Near(a, points[1]);
        // Placed where the cursor was moved back onto the raised point, to the pixel.
        Near(new Vector3(0, 208, 240), points[2], 0.5f);
        Near(c, points[3]);
        Near(d, points[4]);
        Assert.Equal(10, m_manager.Track.Sections.Count);
    }

    [Fact]
    public void ASelectedPointMovesRotatesCurvesTwistsAndWidens()
    {
        Load(Loop(Circle));
        TrackEditorSplinePoint point = m_spline.ControlPoints[2] as TrackEditorSplinePoint;
        Select(point);
        int joint = point.PointIndex / 2;
        Vector3 start = point.transform.position;

        // A drag moves the point on the grid plane, at its height.
        Drag(start, start + new Vector3(10, 0, 5), start + new Vector3(20.3f, 0, 10.6f));
        Near(start + new Vector3(20.3f, 0, 10.6f), point.transform.position, 0.05f);

        // With grid snapping on, it lands on the grid's nodes.
        Hold(RewiredActions.Editor_SnapToGrid, 20);
        start = point.transform.position;
        Drag(start, start + new Vector3(-10.2f, 0, 5.1f));
        Hold(RewiredActions.Editor_SnapToGrid, 20);
        Vector3 snapped = point.transform.position;
        Near(new Vector3(Mathf.Round(start.x - 10.2f), 200, Mathf.Round(start.z + 5.1f)), snapped, 0.001f);

        // Rotated, the point turns its direction by a 45 degree step; sloped, it pitches it by one.
        Vector3 direction = point.Direction;
        Hold(RewiredActions.Editor_ToolMenuRight);
        Assert.IsType<TrackEditorRotateTool>(m_editor.CurrentTool);
        Hold(RewiredActions.Editor_RotateLeft);
        Assert.Equal(45.0f, Vector3.Angle(direction, point.Direction), 1);
        Assert.Equal(0.0f, point.Direction.y, 3);
        Hold(RewiredActions.Editor_SlopeUp);
        Assert.Equal(45.0f, Vector3.Angle(Vector3.ProjectOnPlane(point.Direction, Vector3.up), point.Direction), 1);

        // Curved and twisted by a 22.5 degree step each.
        Vector3 normal = point.Normal;
        Hold(RewiredActions.Editor_ToolMenuRight);
        Hold(RewiredActions.Editor_CurveUp);
        Assert.Equal(22.5f, m_spline.BezierSpline.GetCurvature(joint), 3);
        Hold(RewiredActions.Editor_TwistRight);
        Assert.Equal(22.5f, Vector3.Angle(normal, point.Normal), 1);

        // Widened by 2 m steps up to 20 m, narrowed down to 4 m.
        Hold(RewiredActions.Editor_ToolMenuRight);
        Assert.IsType<TrackEditorWidthTool>(m_editor.CurrentTool);
        Assert.Equal(16.0f, m_spline.BezierSpline.GetWidth(joint));
        Hold(RewiredActions.Editor_IncreaseTrackWidth);
        Assert.Equal(18.0f, m_spline.BezierSpline.GetWidth(joint));
        for (int i = 0; i < 2; ++i)
            Hold(RewiredActions.Editor_IncreaseTrackWidth);
        Assert.Equal(20.0f, m_spline.BezierSpline.GetWidth(joint));
        for (int i = 0; i < 9; ++i)
            Hold(RewiredActions.Editor_DecreaseTrackWidth);
        Assert.Equal(4.0f, m_spline.BezierSpline.GetWidth(joint));
    }

    [Fact]
    public void EditDeletesAPointOnceConfirmedSplitsASectionAndRedrawsACut()
    {
        Load(Loop(Circle));
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(4));
        Assert.IsType<TrackEditorEditTool>(m_editor.CurrentTool);

        // Deleting asks first; the point gives way to a helper of the curve through its neighbours.
        TrackEditorSelectable deleted = m_spline.ControlPoints[4];
        Vector3 deletedAt = deleted.transform.position;
        Select(deleted);
        Hold(RewiredActions.Editor_Delete);
        Assert.Equal(5, MainPoints().Length);
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.Equal(4, MainPoints().Length);
        Assert.DoesNotContain(MainPoints(), p => Vector3.Distance(p, deletedAt) < 1.0f);
        Assert.True(m_spline.Loop);

        // A section that ends on a helper is split there: the helper becomes a point.
        TrackEditorSplineSection split = m_spline.Sections[2] as TrackEditorSplineSection;
        Select(split);
        Assert.True(split.RightNeighbour.Selected);
        Hold(RewiredActions.Editor_SplitSection);
        Assert.Equal(9, m_spline.CurveCount);
        Assert.Contains(MainPoints(), p => Vector3.Distance(p, deletedAt) < 1.0f);

        // Cut, the section is drawn again from its start to its end point, through a new point.
        Select(split);
        Hold(RewiredActions.Editor_CutSection);
        EngineHost.Step(2);
        Assert.IsType<TrackEditorSectionSampleTool>(m_editor.CurrentTool);
        WaitForCamera();
        Vector3 through = new Vector3(75, 200, 125);
        PointAt(through);
        Click();
        WaitForCamera();
        PointAt(deletedAt);
        Click();

        EngineHost.Step(2);
        Assert.IsType<TrackEditorMoveTool>(m_editor.CurrentTool);
        Assert.True(m_spline.Loop);
        Assert.Contains(MainPoints(), p => Vector3.Distance(p, through) < 0.5f);
        Assert.DoesNotContain(Log, line => line.StartsWith("Exception"));
    }

    [Fact]
    public void BoostPadsAreAddedMovedAndDeletedAndAnOverlappingOneIsRefused()
    {
        Load(Loop(Circle));
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(5));
        Assert.IsType<TrackEditorModifiersTool>(m_editor.CurrentTool);
        TrackEditorSplineSection first = m_spline.Sections[0] as TrackEditorSplineSection;
        TrackEditorSplineSection second = m_spline.Sections[1] as TrackEditorSplineSection;
        Select(first);

        // A pad goes at the end of the first of the two sections joined by a helper, in the middle.
        Hold(RewiredActions.Editor_AddBoostPad, 20);
        WaitForCamera();
        TrackEditorTrackModifier pad = UnityEngine.Object.FindObjectOfType<TrackEditorTrackModifier>();
        Assert.False(pad.Invalid);
        Assert.Equal(new Vector2(1.0f, 0.5f), first.ModifierData.Single().m_coordinates);

        // A 2 m step across a 16 m track, then along into the second section.
        Hold(RewiredActions.Editor_MoveModifierRight);
        Assert.Equal(new Vector2(1.0f, 0.625f), first.ModifierData.Single().m_coordinates);
        Hold(RewiredActions.Editor_MoveModifierUp);
        Assert.Empty(first.ModifierData);
        Assert.Equal(new Vector2(0.0f, 0.625f), second.ModifierData.Single().m_coordinates);

        // Deleting asks first.
        Hold(RewiredActions.Editor_Delete, 20);
        Assert.Single(second.ModifierData);
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.Empty(second.ModifierData);
        Assert.True(pad == null);

        // A pad on another is invalid, and goes when the tool is left.
        Hold(RewiredActions.Editor_AddBoostPad, 20);
        WaitForCamera();
        Hold(RewiredActions.Editor_AddBoostPad, 20);
        WaitForCamera();
        TrackEditorTrackModifier[] pads = UnityEngine.Object.FindObjectsOfType<TrackEditorTrackModifier>();
        Assert.Equal(new[] { false, true }, pads.Select(p => p.Invalid).ToArray());
        Assert.Equal(2, first.ModifierData.Count);
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(0));
        Assert.Single(first.ModifierData);

        // Back in the tool, the pad kept is selected and moved.
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(5));
        PointAt(pads[0].transform.position);
        Click();
        WaitForCamera();
        Hold(RewiredActions.Editor_MoveModifierLeft);
        Assert.Equal(new Vector2(1.0f, 0.375f), first.ModifierData.Single().m_coordinates);
    }

    [Fact]
    public void PresetsChosenInTheBrowserAreAppendedAndTheLastIsUndone()
    {
        WaitForCamera();
        PointAt(new Vector3(0, 200, 60));
        Click();
        WaitForCamera();
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(1));
        Assert.IsType<TrackEditorPresetTool>(m_editor.CurrentTool);
        Vector3 end = m_spline.LastPoint.transform.position;
        Assert.Equal(4, m_spline.CurveCount);

        // Chosen once, a preset is previewed at the end of the track; chosen again, it is appended,
        // and the tool adds the point the next one starts from, 10 m on.
        ClickButton("Straights");
        ClickButton("Straight");
        EngineHost.Step(2);
        Assert.Equal(6, m_spline.CurveCount);
        ClickButton("Straight");
        EngineHost.Step();
        WaitForCamera();
        Assert.Equal(8, m_spline.CurveCount);
        Near(end + new Vector3(0, 0, 40), m_spline.ControlPoints[6].transform.position);
        Near(end + new Vector3(0, 0, 50), m_spline.LastPoint.transform.position);

        // Back to the categories, a turn, validated.
        Hold(RewiredActions.PresetBrowser_Back);
        ClickButton("Turns");
        ClickButton("Right turn");
        EngineHost.Step(2);
        Hold(RewiredActions.PresetBrowser_ValidatePreset);
        EngineHost.Step();
        WaitForCamera();
        Assert.Equal(12, m_spline.CurveCount);
        Near(end + new Vector3(40, 0, 90), m_spline.ControlPoints[10].transform.position);

        // Undone, the turn and the point after it go.
        Hold(RewiredActions.Editor_Undo);
        WaitForCamera();
        Assert.Equal(8, m_spline.CurveCount);
        Near(end + new Vector3(0, 0, 50), m_spline.LastPoint.transform.position);

        // Mirrored, the climb is listed as a descent, and goes down.
        Hold(RewiredActions.PresetBrowser_Back);
        ClickButton("Straights");
        ClickButton("Climb");
        EngineHost.Step(2);
        Hold(RewiredActions.PresetBrowser_MirrorPreset);
        ClickButton("Descent");
        EngineHost.Step();
        WaitForCamera();
        Near(end + new Vector3(0, -5, 90), m_spline.ControlPoints[10].transform.position);
    }

    [Fact]
    public void ATrackIsSavedUnderANameAskingBeforeOverwritingLoadedBackClearedAndLeft()
    {
        Load(Loop(Circle));
        Vector3[] saved = MainPoints();
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(7));
        Assert.IsType<TrackEditorOptionsTool>(m_editor.CurrentTool);

        // Saved once the environment is decorated; the same name again asks first.
        Save("Ring");
        Assert.Equal("Save successful!", DialogText());
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.True(File.Exists(Path.Combine(DataPath, "Tracks", "Ring.trk")));
        Save("Ring");
        Assert.StartsWith("A track file with the same name already exists.", DialogText());
        Answer(RewiredActions.GenericDialog_Ok);
        WaitWhileLoading();
        Assert.Equal("Save successful!", DialogText());
        Answer(RewiredActions.GenericDialog_Ok);

        // Not overwritten: the name box opens again, and the track is saved under the name typed.
        Save("Ring");
        Answer(RewiredActions.GenericDialog_Cancel);
        Save("Oval", false);
        Assert.True(File.Exists(Path.Combine(DataPath, "Tracks", "Oval.trk")));
        Answer(RewiredActions.GenericDialog_Ok);

        // Cleared once confirmed: the track is drawn anew.
        ClickButton("New");
        Answer(RewiredActions.GenericDialog_Ok);
        EngineHost.Step(2);
        Assert.IsType<TrackEditorSplineSampleTool>(m_editor.CurrentTool);
        Assert.Equal(2, m_spline.CurveCount);

        // Loaded back over the new start, once confirmed.
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(2));
        ClickButton("Load");
        EngineHost.Step();
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Step();
        Answer(RewiredActions.GenericDialog_Ok);
        EngineHost.Step(2);
        Assert.IsType<TrackEditorMoveTool>(m_editor.CurrentTool);
        Assert.Equal(saved.Length, MainPoints().Length);
        for (int i = 0; i < saved.Length; ++i)
            Near(saved[i], MainPoints()[i]);

        // Left once confirmed.
        bool left = false;
        m_editor.OnExit += () => left = true;
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(7));
        ClickButton("Exit");
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.True(left);
    }

    [Fact]
    public void AnIntersectingTrackIsReportedAndPlayWarnsBeforeRacingIt()
    {
        Load(Loop(FigureOfEight));
        SceneDirector();
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(6));
        Assert.IsType<TrackEditorPlayTool>(m_editor.CurrentTool);

        // The first invalid spot is where the track crosses itself.
        Hold(RewiredActions.Editor_PlayTrack);
        Assert.StartsWith("Some invalid turns or intersections have been detected", DialogText());
        Vector3 invalid;
        Assert.True(UnityEngine.Object.FindObjectOfType<TrackValidator>().GetFirstInvalidSectionPos(out invalid));
        Assert.True(Vector3.Distance(new Vector3(0, 200, 0), invalid) < 16.0f, "first invalid at " + invalid);
        Answer(RewiredActions.GenericDialog_Cancel);
        Assert.False(m_manager.IsGeneratingTrack);

        // Played anyway.
        Hold(RewiredActions.Editor_PlayTrack);
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.True(m_manager.IsGeneratingTrack);
    }

    [Fact]
    public void AValidTrackIsPlayedWithoutAsking()
    {
        Load(Loop(Circle));
        SceneDirector();
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(6));

        Hold(RewiredActions.Editor_PlayTrack);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MessageBox>());
        Assert.True(m_manager.IsGeneratingTrack);
    }

    [Fact]
    public void TheCameraOrbitsPansAndZooms()
    {
        Load(Loop(Circle));
        Transform camera = m_editor.CurrentCamera.transform;
        float distance = m_editor.CurrentCamera.DistanceToTarget;
        Vector3 forward = camera.forward;

        // Dragged with its button down, the mouse orbits the camera around its target: 0.2 degree a
        // pixel.
        MoveMouse(new Vector3(900, 500, 0));
        InputHost.SetButton(m_system, RewiredActions.Editor_RotateCameraWithMouse, true, m_mouse);
        EngineHost.Step();
        MoveMouse(new Vector3(1000, 500, 0));
        InputHost.SetButton(m_system, RewiredActions.Editor_RotateCameraWithMouse, false, m_mouse);
        EngineHost.Step();
        Assert.Equal(20.0f, Vector3.Angle(Vector3.ProjectOnPlane(forward, Vector3.up), Vector3.ProjectOnPlane(camera.forward, Vector3.up)), 1);
        Assert.Equal(distance, m_editor.CurrentCamera.DistanceToTarget, 2);

        // Panned to the right at 50 m/s, held for half a second.
        Vector3 position = camera.position;
        Vector3 right = camera.right;
        Hold(RewiredActions.Editor_PanCameraRight, 30);
        Near(position + right * 25.0f, camera.position, 0.01f);
        Assert.Equal(distance, m_editor.CurrentCamera.DistanceToTarget, 2);

        // The wheel zooms 5 m a notch.
        InputHost.SetAxis(m_system, RewiredActions.Editor_ZoomWithMouse, 2.0f, m_mouse);
        EngineHost.Step();
        InputHost.SetAxis(m_system, RewiredActions.Editor_ZoomWithMouse, 0.0f, m_mouse);
        EngineHost.Step();
        Assert.Equal(distance - 10.0f, m_editor.CurrentCamera.DistanceToTarget, 2);

        // The camera stick switches to panning.
        GameObject translationIcon = UnityEngine.Object.FindObjectOfType<TrackEditorCameraPanel>().transform.Find("Translation").gameObject;
        Assert.False(translationIcon.activeSelf);
        Hold(RewiredActions.Editor_ToggleCameraMode, 20);
        Assert.True(translationIcon.activeSelf);
    }

    [Fact]
    public void AFileThatFailsToLoadIsReportedAndTheTrackIsDrawnAnew()
    {
        Load(Loop(Circle));
        Directory.CreateDirectory(Path.Combine(DataPath, "Tracks"));
        File.WriteAllBytes(Path.Combine(DataPath, "Tracks", "Bad.trk"), new byte[] { 1, 2, 3 });
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(7));
        ClickButton("Load");
        EngineHost.Step();
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Step();
        Answer(RewiredActions.GenericDialog_Ok);
        Assert.Equal("Track file has been corrupted and cannot be loaded.", DialogText());
        Answer(RewiredActions.GenericDialog_Ok);

        // The decoration waits for the sections of a track drawn anew, frame after frame.
        Assert.True(System.Threading.Tasks.Task.Run(() => EngineHost.Step(200)).Wait(TimeSpan.FromSeconds(60)), "the frames stopped");
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(0));
        EngineHost.Step(4);
        Assert.IsType<TrackEditorSplineSampleTool>(m_editor.CurrentTool);
        Assert.Equal(2, m_spline.CurveCount);
    }

    [Fact]
    public void APointBeforeAnotherPointIsDeletedAndTheCurveStaysSmoothThroughTheOther()
    {
        Load(Loop(Circle));
        UnityEngine.EventSystems.PointerHost.Click(ToolButton(4));
        // The loop's last point has no helper before it.
        TrackEditorSplinePoint next = m_spline.ControlPoints[7] as TrackEditorSplinePoint;
        Assert.False(next.IsHelper);
        Select(m_spline.ControlPoints[6]);
        Hold(RewiredActions.Editor_Delete);
        Answer(RewiredActions.GenericDialog_Ok);

        Bezier spline = m_spline.BezierSpline;
        int i = next.PointIndex;
        Assert.Equal(0.0f, Vector3.Angle(spline.GetControlPoint(i) - spline.GetControlPoint(i - 1), spline.GetControlPoint(i + 1) - spline.GetControlPoint(i)), 1);
    }

    [Fact]
    public void ThePadsSelectHeldAndLetGoOverNothingMovesNothing()
    {
        Load(Loop(Circle));
        Joystick pad = InputHost.PlugJoystick();
        ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(pad.id, false);
        Vector3[] points = MainPoints();
        PointAt(new Vector3(200, 200, 200));
        InputHost.SetButton(m_system, RewiredActions.Editor_Select, true, pad);
        EngineHost.Step(20);
        InputHost.SetButton(m_system, RewiredActions.Editor_Select, false, pad);
        EngineHost.Step(2);

        Assert.DoesNotContain(Log, line => line.StartsWith("Exception"));
        Assert.Equal(points, MainPoints());
    }

    [Fact]
    public void ALegendRowWithoutMouseIconOrSeparatorIsFilled()
    {
        TrackEditorLegendItem row = Ui.Object("Row", null).AddComponent<TrackEditorLegendItem>();
        foreach (string image in new[] { "m_gamepadImage", "m_altMouseImage", "m_altGamepadImage" })
            SetField(row, image, Ui.Image(image, row.transform));
        SetField(row, "m_text", Ui.Text("Text", row.transform));

        row.Setup(null, null, "/", null, null, "Select");
        Assert.Equal("Select", row.GetComponentInChildren<UnityEngine.UI.Text>().text);
    }

    //------------------------------------------------------------------------------------------------------------------
    #region Helpers

    // A loop of the curve given for u from 0 to 1, in quadratic curves through points of it: four
    // points, each with a helper after it.
    private Bezier Loop(Func<float, Vector3> curve, int curves = 8)
    {
        Bezier spline = m_manager.TrackSplineCopy;
        spline.Loop = false;
        Func<int, Vector3> joint = k => curve((float)k / curves);
        Func<int, Vector3> tangent = k => 2.0f * curve((k + 0.5f) / curves) - 0.5f * (joint(k) + joint(k + 1));
        spline.SetInitialCurve(new[] { joint(0), tangent(0), joint(1) });
        for (int k = 1; k < curves; ++k)
            spline.AppendCurve(new[] { tangent(k), joint(k + 1) }, Vector3.up, 0.0f, 16.0f);
        spline.Loop = true;
        spline.SetControlPoint(spline.ControlPointCount - 1, joint(0));
        return spline;
    }

    // The save box opened, unless it is already, the name typed in it, then Ok; the loading screen
    // shows while the environment is decorated for the save.
    private void Save(string name, bool open = true)
    {
        if (open)
            ClickButton("Save");
        UnityEngine.Object.FindObjectOfType<TextInputBox>().GetComponentInChildren<UnityEngine.UI.InputField>().text = name;
        Answer(RewiredActions.GenericDialog_Ok);
        WaitWhileLoading();
    }

    private static void WaitWhileLoading()
    {
        GameObject screen = UnityEngine.Object.FindObjectOfType<LoadingScreen>().transform.Find("Screen").gameObject;
        WaitFor(() => !screen.activeSelf);
    }

    // What the message box shows.
    private static string DialogText()
    {
        return UnityEngine.Object.FindObjectOfType<MessageBox>().transform.Find("Panel/Text").GetComponent<UnityEngine.UI.Text>().text;
    }

    // The scene director's part the editor plays a track through: it starts generating the track.
    // The race that follows is the scene's, out of the editor.
    private void SceneDirector()
    {
        GameObject go = new GameObject("SceneDirector");
        go.SetActive(false);
        SceneDirector director = go.AddComponent<SceneDirector>();
        Inspector.Set(director, "m_trackManager", m_manager);
        m_editor.SceneDirector = director;
    }

    // The tool bar's toggle for the current group's tool at that index.
    private static GameObject ToolButton(int index)
    {
        return UnityEngine.Object.FindObjectsOfType<TrackEditorToolButton>()[index].gameObject;
    }

    // A figure of eight that crosses itself, flat.
    private static Vector3 FigureOfEight(float u)
    {
        float angle = (u + 1.0f / 16.0f) * 2.0f * Mathf.PI;
        return new Vector3(120.0f * Mathf.Sin(angle), 200.0f, 60.0f * Mathf.Sin(2.0f * angle));
    }

    // A circle of 60 m radius starting at the origin heading right, at the default height.
    private static Vector3 Circle(float u)
    {
        float angle = u * 2.0f * Mathf.PI;
        return new Vector3(60.0f * Mathf.Sin(angle), 200.0f, 60.0f - 60.0f * Mathf.Cos(angle));
    }

    // As SceneDirector hands a spline back to the editor: the select group takes over.
    private void Load(Bezier spline)
    {
        m_editor.LoadTrack(spline);
        EngineHost.Step(2);
        WaitForCamera();
    }

    // The mouse moves, and Rewired reports its move action.
    private void MoveMouse(Vector3 screen)
    {
        EngineHost.SetMousePosition(new Vector3(screen.x, screen.y, 0.0f));
        InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 1.0f, m_mouse);
        EngineHost.Step();
        InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 0.0f, m_mouse);
    }

    private Vector3 Screen(Vector3 world)
    {
        return m_editor.CurrentCamera.Camera.WorldToScreenPoint(world);
    }

    // The brush and the dragged points follow the mouse as it moves: it moves there from a little
    // away.
    private void PointAt(Vector3 world)
    {
        MoveMouse(Screen(world) + new Vector3(10, 0, 0));
        MoveMouse(Screen(world));
        EngineHost.Step();
    }

    // Pressed for the frames given, then released; the mouse's buttons by default, else the keyboard's.
    private void Hold(int action, int frames = 1, bool mouse = false)
    {
        InputHost.SetButton(m_system, action, true, mouse ? m_mouse : null);
        EngineHost.Step(frames);
        InputHost.SetButton(m_system, action, false, mouse ? m_mouse : null);
        EngineHost.Step();
    }

    private void Click()
    {
        Hold(RewiredActions.Editor_Select, 1, true);
    }

    // A camera move lasts a second, and the tool waits for it.
    private static void WaitForCamera()
    {
        EngineHost.Step(62);
    }

    // A dialog's answer, by the keyboard.
    private void Answer(int action)
    {
        Hold(action);
    }

    // The pointed element is highlighted, and a click selects it; the camera moves onto it.
    private void Select(TrackEditorSelectable selectable)
    {
        TrackEditorSplineSection section = selectable as TrackEditorSplineSection;
        PointAt(section != null ? m_spline.BezierSpline.GetPoint(section.FirstPointIndex, 0.5f) : selectable.transform.position);
        Click();
        WaitForCamera();
        Assert.True(selectable.Selected);
    }

    // Pressed on the point, held, moved through the positions and let go.
    private void Drag(Vector3 from, params Vector3[] through)
    {
        PointAt(from);
        InputHost.SetButton(m_system, RewiredActions.Editor_Select, true, m_mouse);
        EngineHost.Step(8);
        foreach (Vector3 position in through)
            PointAt(position);
        InputHost.SetButton(m_system, RewiredActions.Editor_Select, false, m_mouse);
        EngineHost.Step();
        WaitForCamera();
    }

    private static void SetStatic(Type type, string name, object value)
    {
        type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
    }

    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
    {
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
    }

    private Vector3[] MainPoints()
    {
        return m_spline.ControlPoints.Where(point => !point.IsHelper).Select(point => point.transform.position).ToArray();
    }

    #endregion
}
