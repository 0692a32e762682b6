/*
 * Drives the main menu through the engine host the way the scene director shows it. The
 * constructor builds the canvas, the loading screen, the track manager and the menu, and saves
 * three tracks: two in the user folder and one packed into a zip that is loaded as the default
 * bundle. It then wires the menu's callbacks into two fields: m_plays gets one line per play
 * request, and m_editorStarts counts editor starts. Finally it taps Start and shows the start
 * page. Each test walks the pages with Tap and Click, which step frames themselves, and checks
 * which pages are active, which tracks are listed and what was recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The main menu as the scene director shows it: from the start page through pilot selection and race
/// settings to the track picked, with user tracks saved by the track manager and a bundle of tracks.
/// </summary>
public class MainMenuTests : EngineTest
{
    private readonly MainMenuManager m_menu;
    private readonly TrackManager m_trackManager;
    private readonly AssetBundle m_bundle;
    private readonly GameObject m_loadingScreen;
    /// <summary>
    /// Each OnPlayTrack call adds one space-joined line: track name, track source, ships joined by
    /// commas, laps, CPUs, difficulty, ghost mode, track selection in pause, and whether the
    /// loading screen was active at the moment of the call.
    /// </summary>
    private readonly List<string> m_plays = new List<string>();
    private int m_editorStarts;

    public MainMenuTests()
    {
        Ui.EventSystem();
        Transform canvas = Ui.Canvas("Canvas").transform;
        // Only the inner "Screen" object is kept, so the play callback can read whether the
        // loading screen was shown when the race was requested.
        m_loadingScreen = Dialogs.BuildLoadingScreen(canvas).transform.Find("Screen").gameObject;
        m_trackManager = Tracks.TrackManager();
        m_menu = MainMenu.Build(canvas, Menus.Ships());
        // Lets the newly built objects run a frame before the track manager starts generating.
        EngineHost.Step();
        m_bundle = SaveTracks();

        // What SceneDirector.ShowMainMenu does, once a device has been used on the splash screen.
        m_menu.OnStartEditor = () => ++m_editorStarts;
        // The source is "bundle" when the menu passes the very bundle saved here, "user" for null
        // and "?" otherwise. For example, "Canyon user 2 5 3 1 True True loading" reads as: user
        // track Canyon, ship 2, 5 laps, 3 CPUs, difficulty 1, both flags on, loading screen up.
        m_menu.OnPlayTrack = (trackName, tracksBundle, ships, laps, cpus, difficulty, ghostMode, trackSelectionInPause) =>
            m_plays.Add(string.Join(" ", trackName, tracksBundle == m_bundle ? "bundle" : tracksBundle == null ? "user" : "?", string.Join(",", ships),
                laps, cpus, difficulty, ghostMode, trackSelectionInPause, m_loadingScreen.activeSelf ? "loading" : "no-loading"));
        // These are set before the start page is shown, so the page can find the bundle, the user
        // tracks and the editor switch when it opens.
        m_menu.DefaultTracksBundle = m_bundle;
        m_menu.TrackManager = m_trackManager;
        m_menu.EnableEditor = true;
        Tap(RewiredActions.Default_Start);
        m_menu.gameObject.SetActive(true);
        m_menu.DisplayStartPage();
        EngineHost.Step();
    }

    // A small loop, saved as the user's "Canyon" and "Dunes" and, in a bundle, as "Oval"; each header
    // holds its own length.
    private AssetBundle SaveTracks()
    {
        Bezier spline = m_trackManager.TrackSplineCopy;
        // The spline stays open while curves are appended, so each curve extends the end of the
        // previous one. It is only closed at the end.
        spline.Loop = false;
        spline.SetInitialCurve(new[] { new Vector3(0, 0, 0), new Vector3(50, 0, 0), new Vector3(100, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(150, 0, 0), new Vector3(150, 0, 50) }, Vector3.up, 0.0f, 16.0f);
        spline.AppendCurve(new[] { new Vector3(150, 0, 100), new Vector3(100, 0, 100) }, Vector3.up, 0.0f, 16.0f);
        spline.AppendCurve(new[] { new Vector3(25, 0, 100), new Vector3(-50, 0, 100) }, Vector3.up, 0.0f, 16.0f);
        spline.AppendCurve(new[] { new Vector3(-100, 0, 100), new Vector3(-100, 0, 50) }, Vector3.up, 0.0f, 16.0f);
        spline.Loop = true;
        // Once the loop is closed, the last control point is placed on the x axis at -100, so the
        // closing curve returns along the track's near side.
        spline.SetControlPoint(spline.ControlPointCount - 1, new Vector3(-100, 0, 0));
        m_trackManager.TrackSpline = spline;
        m_trackManager.StartGenerateTrack(false);
        // Generation is spread over frames. The 600-frame cap and the assert turn a generation
        // that never ends into a failure instead of a hang.
        for (int frame = 0; frame < 600 && m_trackManager.IsGeneratingTrack; ++frame)
            EngineHost.Step();
        Assert.False(m_trackManager.IsGeneratingTrack);

        // A length of 1234 is shown as "Length: 1.2km". Likewise 2345.6 becomes "2.3km" and 876.5
        // becomes "0.8km".
        m_trackManager.SaveTrack("Oval", 1234.0f);
        string bundlePath = Path.Combine(DataPath, "tracks.zip");
        using (ZipArchive zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(m_trackManager.GetTrackFilePath("Oval"), "assets/tracks/oval.bytes");
        // The Oval file is removed from the user folder, so the user tab lists only Canyon and
        // Dunes.
        File.Delete(m_trackManager.GetTrackFilePath("Oval"));
        m_trackManager.SaveTrack("Canyon", 2345.6f);
        m_trackManager.SaveTrack("Dunes", 876.5f);
        return AssetBundle.LoadFromFile(bundlePath);
    }

    // A press then a release by the keyboard, a frame each.
    private static void Tap(int actionId)
    {
        // Player 0's button, which the tests treat as the keyboard's.
        InputHost.SetButton(0, actionId, true);
        EngineHost.Step();
        InputHost.SetButton(0, actionId, false);
        EngineHost.Step();
    }

    // A mouse click on a page's object, the mouse having moved first.
    private static bool Click(Component page, string path)
    {
        // The mouse move and its frame come first, so the click follows a mouse move. The return
        // value is false when the click does not go through, as on the hidden Create button.
        InputHost.MouseMoved();
        EngineHost.Step();
        return PointerHost.Click(page.transform.Find(path).gameObject);
    }

    private Transform Page(string name)
    {
        return m_menu.transform.Find(name);
    }

    private string[] ActivePages()
    {
        // Direct children of the menu, in hierarchy order, that are active themselves.
        return m_menu.transform.Cast<Transform>().Where(page => page.gameObject.activeSelf).Select(page => page.name).ToArray();
    }

    // Play, then the keyboard's player, who joined, browses to the ship and is ready.
    private void ChooseShip(int nextShipTaps)
    {
        // The click opens pilot selection and the step lets that page start. Each Horizontal tap
        // moves to the next ship, so two taps select ship 2. Submit readies the only player, which
        // moves on to race settings.
        Assert.True(Click(Page("Start"), "Play"));
        EngineHost.Step();
        for (int i = 0; i < nextShipTaps; ++i)
            Tap(RewiredActions.Horizontal);
        Tap(RewiredActions.Submit);
    }

    private string[] ListedTracks()
    {
        // The items' object names, such as "oval" or "Canyon", not their displayed labels.
        return Page("TrackSelection/ScrollView/List").Cast<Transform>().Select(item => item.name).ToArray();
    }

    private string ShownTrack()
    {
        Transform page = Page("TrackSelection");
        // Reads like "Oval / Length: 1.2km".
        return page.Find("Name").GetComponent<Text>().text + " / " + page.Find("Length").GetComponent<Text>().text;
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void PilotSettingsAndAUserTrackStartTheRaceOnceWithTheChoicesMade()
    {
        Assert.Equal(new[] { "Start" }, ActivePages());
        ChooseShip(2);
        Assert.Equal(new[] { "RaceSettings" }, ActivePages());

        // The stick to the right moves to the laps' plus, which adds laps and hands the focus back.
        Tap(RewiredActions.Horizontal);
        EngineHost.Step();
        // After the plus is pressed, the selection is back on the laps row, named "Item".
        Assert.Equal("Item", EventSystem.current.currentSelectedGameObject.name);
        Tap(RewiredActions.Submit);
        Assert.Equal(new[] { "TrackSelection" }, ActivePages());
        // Submitting the settings only opens track selection; nothing is played yet.
        Assert.Empty(m_plays);

        // Menu_Next switches to the user tab, where the focused first entry is Canyon.
        Tap(RewiredActions.Menu_Next);
        Tap(RewiredActions.Submit);
        // Laps read 5 after one Horizontal tap on the plus, against 3 left untouched in the
        // random-track test. CPUs and difficulty keep 3 and 1.
        Assert.Equal(new[] { "Canyon user 2 5 3 1 True True loading" }, m_plays);
    }

    [Fact]
    public void RandomTrackSkipsTheTrackSelectionAndPlaysATrackThatExists()
    {
        ChooseShip(0);
        Transform settings = Page("RaceSettings");
        // With random track on, Submit plays straight away and no other page opens.
        Assert.True(Click(settings, "RandomTrack/Plus"));
        Tap(RewiredActions.Submit);

        Assert.Equal(new[] { "RaceSettings" }, ActivePages());
        string[] play = Assert.Single(m_plays).Split(' ');
        // The first two fields, name and source, change from run to run, so only the rest is
        // compared.
        Assert.Equal(new[] { "0", "3", "3", "1", "True", "True", "loading" }, play.Skip(2));
        AssetBundle bundle = play[1] == "bundle" ? m_bundle : null;
        // Loading the played name from the reported source shows that the random pick names a
        // saved track.
        Assert.Equal(SaveFileObject.EResultCode.Success, m_trackManager.LoadTrack(play[0], bundle));
    }

    [Fact]
    public void CreateStartsTheEditorUnlessItIsDisabledAndBackFromPilotSelectionReturnsToTheStart()
    {
        Transform start = Page("Start");
        Assert.True(Click(start, "Create"));
        Assert.Equal(1, m_editorStarts);

        Assert.True(Click(start, "Play"));
        EngineHost.Step();
        // The step after the click lets pilot selection become the only active page.
        Assert.Equal(new[] { "PilotSelection" }, ActivePages());
        Tap(RewiredActions.Cancel);
        Assert.Equal(new[] { "Start" }, ActivePages());

        m_menu.EnableEditor = false;
        // Turning the editor off hides Create at once. The click then fails and the count stays at
        // 1.
        Assert.False(start.Find("Create").gameObject.activeSelf);
        Assert.False(Click(start, "Create"));
        Assert.Equal(1, m_editorStarts);
    }

    [Fact]
    public void TrackSelectionListsEachTabsTracksAndShowsTheFocusedTracksNameAndLength()
    {
        // The first tab shown is the bundled one, listing the entry "oval" with the label "OVAL".
        m_menu.DisplayTrackSelectionPage();
        EngineHost.Step();
        Assert.Equal(new[] { "oval" }, ListedTracks());
        Assert.Equal("OVAL", Page("TrackSelection/ScrollView/List/oval/Text").GetComponent<Text>().text);
        Assert.Equal("Oval / Length: 1.2km", ShownTrack());
        Mesh preview = Page("TrackSelection").GetComponentInChildren<TrackPreview>().GetComponent<MeshFilter>().sharedMesh;
        // A non-empty preview mesh shows the focused track was drawn.
        Assert.True(preview.vertexCount > 0);

        Tap(RewiredActions.Menu_Next);
        Assert.Equal(new[] { "Canyon", "Dunes" }, ListedTracks());
        Assert.Equal("Canyon / Length: 2.3km", ShownTrack());

        Bounds first = preview.bounds;
        // Holding the axis down for one frame moves the focus from Canyon to Dunes.
        InputHost.SetAxis(0, RewiredActions.Vertical, -1.0f);
        EngineHost.Step();
        Assert.Equal("Dunes / Length: 0.8km", ShownTrack());

        // Back up the list: the preview as it was first, with one finish line.
        InputHost.SetAxis(0, RewiredActions.Vertical, 0.0f);
        EngineHost.Step();
        Tap(RewiredActions.Vertical);
        Assert.Equal("Canyon / Length: 2.3km", ShownTrack());
        // Canyon's preview comes back with the same bounds. Exactly one finish line marker remains
        // after switching previews.
        Assert.Equal(first, preview.bounds);
        Assert.Single(Page("TrackSelection").GetComponentsInChildren<Transform>(), t => t.name == "FinishLineMarker(Clone)");
    }
}
