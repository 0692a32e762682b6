using System;
using System.Linq;
using Rewired;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

/// <summary>
/// The track editor as SceneDirector starts it, built through the host's Editor builder, driven the
/// way its tools take input: the mouse position and the system player's Rewired actions.
/// </summary>
public class EditorTests : EngineTest
{
    private readonly ITestOutputHelper m_out;
    private readonly TrackManager m_manager;
    private readonly TrackEditor m_editor;
    private readonly TrackEditorSpline m_spline;
    private readonly int m_system;
    private readonly Controller m_mouse;

    public EditorTests(ITestOutputHelper output)
    {
        m_out = output;
        Application.logMessageReceived += (c, st, t) => { if (t != LogType.Log) m_out.WriteLine(t + ": " + c + "\n" + st); };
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
        EngineHost.Step();
    }

    //------------------------------------------------------------------------------------------------------------------
    // The mouse moves, and Rewired reports its move action.
    private void MoveMouse(Vector3 screen)
    {
        EngineHost.SetMousePosition(new Vector3(screen.x, screen.y, 0.0f));
        InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 1.0f, m_mouse);
        EngineHost.Step();
        InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 0.0f, m_mouse);
    }

    private void PointAt(Vector3 world)
    {
        MoveMouse(m_editor.CurrentCamera.Camera.WorldToScreenPoint(world));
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

    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
    {
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
    }

    private void Dump(string what)
    {
        m_out.WriteLine(what + ": curves " + m_spline.CurveCount + " loop " + m_spline.Loop + " tool " + m_editor.CurrentTool);
        foreach (TrackEditorSelectable p in m_spline.ControlPoints)
            m_out.WriteLine("  " + p.transform.position + (p.IsHelper ? " h" : ""));
    }

    private Vector3[] MainPoints()
    {
        return m_spline.ControlPoints.Where(point => !point.IsHelper).Select(point => point.transform.position).ToArray();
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

        // Raised by 2 m steps, the point leans its normal; flattened, it keeps it up.
        Vector3 b = new Vector3(0, 200, 240);
        PointAt(b);
        Hold(RewiredActions.Editor_ElevateUp, 40);
        m_out.WriteLine("y " + m_spline.LastPoint.transform.position.y + " n " + m_spline.LastPoint.Normal);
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
        Near(new Vector3(0, 208, 280), m_spline.LastPoint.transform.position, 1.0f);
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
}
