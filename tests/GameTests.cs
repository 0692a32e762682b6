using System;
using System.IO;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The whole game from its start, as the host runs it: the splash screen, then the main scene that
/// joins the menu, the editor and the race through the scene director.
/// </summary>
public class GameTests : EngineTest
{
    private readonly Joystick m_pad;
    private readonly int m_system = ReInput.players.GetSystemPlayer().id;

    public GameTests()
    {
        Scenes.RegisterAll();
        m_pad = InputHost.PlugJoystick();
    }

    // From the splash screen, started with the pad, to the main menu's start page.
    private void StartGame()
    {
        SceneManager.LoadScene(Scenes.Splash);
        EngineHost.Step();
        Tap(m_system, RewiredActions.Default_Start);
        WaitFor(() => Find("Canvas/MainMenu/Start") != null);
        EngineHost.Step(2);
    }

    // A press then a release, a frame each, on the pad or else the keyboard.
    private void Tap(int playerId, int actionId, bool onPad = true)
    {
        InputHost.SetButton(playerId, actionId, true, onPad ? m_pad : null);
        EngineHost.Step();
        InputHost.SetButton(playerId, actionId, false, onPad ? m_pad : null);
        EngineHost.Step();
    }

    // An active object by its path of names from a root.
    private static GameObject Find(string path)
    {
        string[] names = path.Split(new[] { '/' }, 2);
        Transform root = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.parent == null && t.name == names[0]);
        Transform found = root != null ? root.Find(names[1]) : null;
        return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
    }

    private static string[] ItemsOf(ItemListBox box)
    {
        return box.GetComponentsInChildren<ItemListButton>().Select(item => item.GetComponentInChildren<Text>().text).ToArray();
    }

    //------------------------------------------------------------------------------------------------------------------
    // The pad's stick pushed down, then let go.
    private void StickDown()
    {
        InputHost.SetAxis(0, RewiredActions.Vertical, -1.0f, m_pad);
        EngineHost.Step();
        InputHost.SetAxis(0, RewiredActions.Vertical, 0.0f, m_pad);
        EngineHost.Step();
    }

    [Fact]
    public void FromTheSplashThroughTheMenuToARaceOnABundledTrackAndBackToTheTrackSelectionWithThePad()
    {
        StartGame();
        Assert.Equal("Play", EventSystem.current.currentSelectedGameObject.name);
        Tap(m_system, RewiredActions.Submit);
        Tap(0, RewiredActions.Submit);
        Assert.NotNull(Find("Canvas/MainMenu/RaceSettings"));
        Tap(0, RewiredActions.Submit);
        Assert.NotNull(Find("Canvas/MainMenu/TrackSelection"));
        // Back, and one press on the race settings shows the track page again, no more.
        Tap(0, RewiredActions.Cancel);
        Tap(0, RewiredActions.Submit);
        Assert.NotNull(Find("Canvas/MainMenu/TrackSelection"));
        Assert.Equal("oval", EventSystem.current.currentSelectedGameObject.name);
        Tap(0, RewiredActions.Submit);

        WaitFor(() => Object.FindObjectsOfType<RaceManager>().Length == 1);
        Assert.Equal("Oval", Object.FindObjectOfType<TrackManager>().TrackName);
        Assert.Null(Find("Canvas/MainMenu/TrackSelection"));
        WaitFor(() => Object.FindObjectsOfType<ShipBehavior>().Length == 4);
        WaitFor(() => Object.FindObjectsOfType<ShipBehavior>().All(ship => ship.IsState(ShipBehavior.EShipState.Racing)));

        // The pause's third exit, moved to with the stick and picked with A.
        Tap(0, RewiredActions.Default_Start);
        Assert.Equal(new[] { "BACK TO RACE", "MAIN MENU", "TRACK SELECTION", "PILOT SELECTION" }, ItemsOf(Object.FindObjectOfType<ItemListBox>()));
        StickDown();
        StickDown();
        EngineHost.PressKey(KeyCode.JoystickButton0);
        EngineHost.Step(2);
        Assert.Empty(Object.FindObjectsOfType<RaceManager>());
        Assert.Empty(Object.FindObjectsOfType<ShipBehavior>());
        Assert.NotNull(Find("Canvas/MainMenu/TrackSelection"));
        Assert.DoesNotContain(Log, line => line.StartsWith("Exception") || line.StartsWith("Error"));
    }

    [Fact]
    public void AFirstStartCreatesTheProfileAndTheNextLoadsIt()
    {
        string profile = Path.Combine(DataPath, "Profile", "Player.sav");
        StartGame();
        Assert.True(File.Exists(profile));
        Assert.Contains("Log: Player profile saved.", Log);

        // Saved with a view chosen, the profile comes back with it at the next start.
        PlayerProfileManager profiles = Object.FindObjectOfType<PlayerProfileManager>();
        profiles.PlayerProfile.CameraIndex[0] = 2;
        profiles.SavePlayerProfile();
        Log.Clear();
        StartGame();
        Assert.DoesNotContain("Log: Player profile saved.", Log);
        Assert.Equal(2, Object.FindObjectOfType<PlayerProfileManager>().PlayerProfile.CameraIndex[0]);
    }

    [Fact]
    public void FromTheMenuTheEditorDrawsSavesAndPlaysATrackThenGoesBackToTheMenuWithTheTrackSaved()
    {
        StartGame();
        InputHost.MouseMoved();
        EngineHost.Step();
        Assert.True(PointerHost.Click(Find("Canvas/MainMenu/Start/Create")));
        EngineHost.Step(2);
        TrackEditor editor = Object.FindObjectOfType<TrackEditor>();
        Assert.Null(Find("Canvas/MainMenu/Start"));

        // A loop of three points drawn with the mouse, closed on the first point.
        InputHost.MouseMoved();
        Controller mouse = ReInput.controllers.GetLastActiveController();
        TrackEditorSpline spline = Object.FindObjectOfType<TrackEditorSpline>();
        Vector3 start = spline.ControlPoints[0].transform.position;
        Action<Vector3> clickAt = point =>
        {
            Vector3 screen = editor.CurrentCamera.Camera.WorldToScreenPoint(point);
            EngineHost.SetMousePosition(new Vector3(screen.x, screen.y, 0.0f));
            InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 1.0f, mouse);
            EngineHost.Step(2);
            InputHost.SetAxis(m_system, RewiredActions.Editor_MouseMoveX, 0.0f, mouse);
            InputHost.SetButton(m_system, RewiredActions.Editor_Select, true, mouse);
            EngineHost.Step();
            InputHost.SetButton(m_system, RewiredActions.Editor_Select, false, mouse);
            EngineHost.Step(62);
        };
        foreach (Vector3 point in new[] { start + new Vector3(0, 0, 120), start + new Vector3(120, 0, 120), start + new Vector3(120, 0, 0), start })
            clickAt(point);
        Assert.True(spline.Loop);

        // A boost pad on the first section, from the modifiers tool.
        PointerHost.Click(Object.FindObjectsOfType<TrackEditorToolButton>()[5].gameObject);
        clickAt(spline.BezierSpline.GetPoint(((TrackEditorSplineSection)spline.Sections[0]).FirstPointIndex, 0.5f));
        InputHost.SetButton(m_system, RewiredActions.Editor_AddBoostPad, true);
        EngineHost.Step(20);
        InputHost.SetButton(m_system, RewiredActions.Editor_AddBoostPad, false);
        EngineHost.Step(62);
        Assert.Single(Object.FindObjectsOfType<TrackEditorTrackModifier>());

        // Saved under a name from the options, once the environment is decorated.
        PointerHost.Click(Object.FindObjectsOfType<TrackEditorToolButton>()[7].gameObject);
        ClickButton("Save");
        Object.FindObjectOfType<TextInputBox>().GetComponentInChildren<InputField>().text = "Loop";
        Tap(m_system, RewiredActions.GenericDialog_Ok, false);
        WaitFor(() => Object.FindObjectsOfType<MessageBox>().Length == 1);
        Tap(m_system, RewiredActions.GenericDialog_Ok, false);

        // Played, then left for the editor from the pause.
        PointerHost.Click(Object.FindObjectsOfType<TrackEditorToolButton>()[6].gameObject);
        Tap(m_system, RewiredActions.Editor_PlayTrack, false);
        WaitFor(() => Object.FindObjectsOfType<ShipBehavior>().Length == 1);
        // The race has the pad, and the editor's pad is gone with the editor until it is back.
        Assert.Single(Object.FindObjectsOfType<TrackModifierBoostPad>());
        Assert.Empty(Object.FindObjectsOfType<TrackEditorTrackModifier>());
        Tap(0, RewiredActions.Default_Start, false);
        Pick("EDITOR");
        EngineHost.Step(2);
        Assert.Empty(Object.FindObjectsOfType<RaceManager>());
        Assert.Single(Object.FindObjectsOfType<TrackEditorTrackModifier>());

        // Left for the menu once confirmed: the saved track is on the user's tab.
        PointerHost.Click(Object.FindObjectsOfType<TrackEditorToolButton>()[7].gameObject);
        ClickButton("Exit");
        Tap(m_system, RewiredActions.GenericDialog_Ok, false);
        EngineHost.Step(2);
        Assert.Empty(Object.FindObjectsOfType<TrackEditor>());
        Tap(m_system, RewiredActions.Submit);
        Tap(0, RewiredActions.Submit);
        Tap(0, RewiredActions.Submit);
        Tap(0, RewiredActions.Menu_Next);
        Assert.Equal(new[] { "Loop" }, Find("Canvas/MainMenu/TrackSelection/ScrollView/List").transform.Cast<Transform>().Select(item => item.name));
        Assert.DoesNotContain(Log, line => line.StartsWith("Exception") || line.StartsWith("Error"));
    }
}
