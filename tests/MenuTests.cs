/*
 * Tests single menu pages built on one shared canvas: pilot selection with the keyboard and pads
 * joining through Rewired's system player, the Blink helper, the race settings page, and a tab bar
 * with a navigation panel whose glyphs follow the last device used. Input goes through InputHost
 * as a press and a release, each followed by a frame. The checks read page texts, callbacks
 * captured into locals, Rewired map states, and the order of calls logged by the Owner component
 * whose methods serve as listeners.
 */
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class MenuTests : EngineTest
{
    // What the pages' owner would do on their listeners.
    private class Owner : MonoBehaviour
    {
        /// <summary>
        /// Filled in call order. The tests compare the whole list, so a listener that runs twice or
        /// in the wrong order shows up.
        /// </summary>
        public List<string> Calls = new List<string>();
        public void FirstTab() { Calls.Add("FirstTab"); }
        public void SecondTab() { Calls.Add("SecondTab"); }
        public void Submit() { Calls.Add("Submit"); }
        public void Cancel() { Calls.Add("Cancel"); }
    }

    private readonly Transform m_canvas;
    private readonly ActionGlyphMap m_glyphs;
    private readonly Owner m_owner;
    /// <summary>
    /// The keyboard controller of player 0, passed as the source so the pages see keyboard input.
    /// </summary>
    private readonly Keyboard m_keyboard = ReInput.players.GetPlayer(0).controllers.Keyboard;
    /// <summary>
    /// The system player's id. Join requests are sent as this player, and its maps are checked
    /// after leaving.
    /// </summary>
    private readonly int m_system = ReInput.players.GetSystemPlayer().id;

    public MenuTests()
    {
        Ui.EventSystem();
        m_canvas = Ui.Canvas("Canvas").transform;
        m_glyphs = Menus.GlyphMap();
        m_owner = new GameObject("Owner").AddComponent<Owner>();
    }

    // A press then a release, a frame each (a negative value is the other side of an axis).
    private static void Tap(int playerId, int actionId, Controller source = null, float value = 1.0f)
    {
        InputHost.SetAxis(playerId, actionId, value, source);
        EngineHost.Step();
        InputHost.SetAxis(playerId, actionId, 0.0f, source);
        EngineHost.Step();
    }

    // Shown after a press on the splash screen, then a frame in which that device's player joins.
    private MenuPilotSelection ShowPilotSelection(Controller splashDevice)
    {
        MenuPilotSelection page = Menus.PilotSelectionPage(m_canvas, Menus.Ships());
        // Start is tapped from the given device before the page is active, standing for the splash
        // screen press. The step after activation is the frame in which that device's player
        // joins.
        Tap(0, RewiredActions.Default_Start, splashDevice);
        page.gameObject.SetActive(true);
        EngineHost.Step();
        return page;
    }

    private static string TextAt(Component page, string path)
    {
        // Text of the object at a path below the page.
        return page.transform.Find(path).GetComponent<Text>().text;
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void KeyboardPlayerBrowsesShipsThenReadyCompletesWithTheShip()
    {
        MenuPilotSelection page = ShowPilotSelection(m_keyboard);
        int[] chosen = null;
        page.OnComplete = ships => chosen = ships;
        Assert.Equal("Player 1", TextAt(page, "Player1/Title"));

        // Right, right, then left leaves ship 1, which is named "Bulwark" and shows five opaque
        // dots on its body bar.
        Tap(0, RewiredActions.Horizontal);
        Tap(0, RewiredActions.Horizontal);
        Tap(0, RewiredActions.Horizontal, null, -1.0f);
        Assert.Equal("Bulwark", TextAt(page, "Player1/ShipSelection/Ship/Name"));
        Image[] body = page.transform.Find("Player1/ShipSelection/Ship/Body").GetComponentsInChildren<Image>();
        Assert.Equal(5, body.Count(dot => dot.color.a == 1.0f));
        // Browsing alone does not complete the page.
        Assert.Null(chosen);

        Tap(0, RewiredActions.Submit);
        Assert.True(page.transform.Find("Player1/Ready").gameObject.activeSelf);
        // Player 0's Ready shows, and the only player's ship index completes the page.
        Assert.Equal(new[] { 1 }, chosen);
    }

    [Fact]
    public void CancelWithNobodyReadyGoesBack()
    {
        MenuPilotSelection page = ShowPilotSelection(m_keyboard);
        bool back = false;
        page.OnCancel = () => back = true;

        Tap(0, RewiredActions.Cancel);
        Assert.True(back);
        // After going back, the system player's joystick menu map is enabled and its assignment
        // map disabled.
        Assert.True(InputHost.IsMapEnabled(m_system, ControllerType.Joystick, RewiredMaps.Menu));
        Assert.False(InputHost.IsMapEnabled(m_system, ControllerType.Joystick, RewiredMaps.Assignment));
    }

    [Fact]
    public void SecondPadJoinsThroughTheSystemPlayerAndPicksItsOwnShip()
    {
        MenuPilotSelection page = ShowPilotSelection(m_keyboard);
        int[] chosen = null;
        page.OnComplete = ships => chosen = ships;
        // The pad is plugged after the page is shown, so it joins only through the system player's
        // JoinGame action.
        Joystick pad = InputHost.PlugJoystick();
        Tap(m_system, RewiredActions.Assignment_JoinGame, pad);
        // The pad's join fills the second slot, titled "Player 2", and from then on drives player
        // id 1.
        Assert.Equal("Player 2", TextAt(page, "Player2/Title"));
        Tap(1, RewiredActions.Horizontal, pad);
        Tap(0, RewiredActions.Submit);
        // One ready player out of two does not complete the page.
        Assert.Null(chosen);
        Tap(1, RewiredActions.Submit, pad);
        // Ships in player order: the keyboard's ship 0 and the pad's ship 1.
        Assert.Equal(new[] { 0, 1 }, chosen);
    }

    [Fact]
    public void AnUnpluggedPlayersIdGoesToTheNextPadAndTheOthersKeepTheirShips()
    {
        MenuPilotSelection page = ShowPilotSelection(m_keyboard);
        int[] chosen = null;
        page.OnComplete = ships => chosen = ships;
        Joystick[] pads = { InputHost.PlugJoystick(), InputHost.PlugJoystick(), InputHost.PlugJoystick() };
        Tap(m_system, RewiredActions.Assignment_JoinGame, pads[0]);
        Tap(m_system, RewiredActions.Assignment_JoinGame, pads[1]);
        // The first joined pad, player 1, leaves. The step lets the page take the unplug into
        // account.
        InputHost.UnplugJoystick(pads[0].id);
        EngineHost.Step();
        Tap(m_system, RewiredActions.Assignment_JoinGame, pads[2]);
        Assert.True(ReInput.players.GetPlayer(1).controllers.Joysticks.Contains(pads[2]));
        // The third pad gets the freed id 1, while the second pad keeps player 2.
        Assert.True(ReInput.players.GetPlayer(2).controllers.Joysticks.Contains(pads[1]));

        InputHost.UnplugJoystick(pads[2].id);
        // Player 1's new pad is unplugged again, so only players 0 and 2 remain. The result has
        // one entry each: ship 0 for the keyboard and ship 1 for player 2 after one Horizontal
        // tap.
        Tap(2, RewiredActions.Horizontal, pads[1]);
        Tap(2, RewiredActions.Submit, pads[1]);
        Tap(0, RewiredActions.Submit);
        Assert.Equal(new[] { 0, 1 }, chosen);
    }

    [Fact]
    public void UnpluggingPlayerZerosPadGoesBack()
    {
        Joystick pad = InputHost.PlugJoystick();
        // The page is shown from the pad, so the pad belongs to player 0.
        MenuPilotSelection page = ShowPilotSelection(pad);
        bool back = false;
        page.OnCancel = () => back = true;

        InputHost.UnplugJoystick(pad.id);
        // Losing player 0's device raises OnCancel during the unplug call, with no extra frame.
        Assert.True(back);
    }

    [Fact]
    public void ABlinkFinishesOnceAndNotWhenItIsNotBlinking()
    {
        GameObject label = Ui.Text("Label", m_canvas).gameObject;
        Blink blink = label.AddComponent<Blink>();
        int finished = 0;
        blink.OnFinished = () => ++finished;
        // One blink of 0.1 s shown and 0.1 s hidden, set through reflection.
        SetField(blink, "m_blinkNumber", 1);
        SetField(blink, "m_showDuration", 0.1f);
        SetField(blink, "m_hideDuration", 0.1f);
        // The label is switched off and on before blinking starts.
        label.SetActive(false);
        label.SetActive(true);
        blink.StartBlinking();
        // Twenty frames are more than the 0.2 s one blink lasts.
        EngineHost.Step(20);
        // Deactivating the label after the blink has ended must not count a second finish.
        label.SetActive(false);
        Assert.Equal(1, finished);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void RaceSettingsChosenReachOnCompleteAndTheSubmitLabelFollowsRandomTrack()
    {
        MenuRaceCustomization page = Menus.RaceSettingsPage(m_canvas, Menus.NavigationPanelPrefab(m_glyphs), m_owner.Cancel);
        string settings = null;
        page.OnComplete = (laps, cpu, difficulty, randomTrack) => settings = laps + " " + cpu + " " + difficulty + " " + randomTrack;
        // Start is tapped before activation, so the page sees a used device, and the mouse move
        // makes the clicks mouse input.
        Tap(0, RewiredActions.Default_Start);
        page.gameObject.SetActive(true);
        InputHost.MouseMoved();
        EngineHost.Step();
        MenuNavigationPanel bar = page.GetComponentInChildren<MenuNavigationPanel>();
        // The submit label is "OK" while random track is off.
        Assert.Equal("OK", bar.SubmitText.text);

        foreach (string button in new[] { "Laps/Plus", "Cpu/Minus", "Difficulty/Plus", "RandomTrack/Plus" })
            Assert.True(PointerHost.Click(page.transform.Find(button).gameObject));
        EngineHost.Step();
        // Difficulty 2 reads "Hard".
        Assert.Equal("Hard", TextAt(page, "Difficulty/Value"));
        Assert.Equal("GO!", bar.SubmitText.text);
        Assert.True(PointerHost.Click(bar.SubmitButton.gameObject));
        // Laps 5, CPUs 2, difficulty 2, random track on, in that order.
        Assert.Equal("5 2 2 True", settings);

        // Turning random track off brings back "OK" after a frame.
        Assert.True(PointerHost.Click(page.transform.Find("RandomTrack/Minus").gameObject));
        EngineHost.Step();
        Assert.Equal("OK", bar.SubmitText.text);
    }

    [Fact]
    public void APageShownBeforeAnyDeviceIsUsedThrowsNothing()
    {
        // No device is tapped before this page is shown.
        Menus.RaceSettingsPage(m_canvas, Menus.NavigationPanelPrefab(m_glyphs), m_owner.Cancel).gameObject.SetActive(true);
        EngineHost.Step();
        // Checks that no logged line starts with "Exception".
        Assert.DoesNotContain(Log, line => line.StartsWith("Exception"));
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void TabsSwitchOnPreviousAndNextTheBarRunsAnyPlayersSubmitAndCancelAndGlyphsFollowTheDevice()
    {
        // The first pad goes to player 0, the second to player 1.
        InputHost.PlugJoystick();
        Joystick secondPad = InputHost.PlugJoystick();
        GameObject page = Ui.InactiveRoot("TrackSelection", m_canvas);
        // Tab one calls FirstTab and tab two calls SecondTab.
        MenuTabs tabs = Menus.TabBar(page.transform, m_glyphs, "Bundled", m_owner.FirstTab, "User", m_owner.SecondTab);
        Menus.Navigation(page, Menus.NavigationPanelPrefab(m_glyphs), "Tracks", m_owner.Submit, m_owner.Cancel);
        // The keyboard is used last before the page opens, so keyboard glyphs show first: "Enter"
        // for submit and "E" for next.
        Tap(0, RewiredActions.Default_Start, m_keyboard);
        page.SetActive(true);
        Text submitGlyph = page.GetComponentInChildren<MenuNavigationPanel>().SubmitButton.transform.Find("Glyph/Text").GetComponent<Text>();
        Text nextGlyph = tabs.transform.Find("Next/Text").GetComponent<Text>();
        Assert.Equal(new[] { "Enter", "E" }, new[] { submitGlyph.text, nextGlyph.text });

        // This first frame already logs FirstTab for the starting tab, before any tap.
        EngineHost.Step();
        Tap(0, RewiredActions.Menu_Next, m_keyboard);
        Tap(0, RewiredActions.Menu_Previous, m_keyboard);
        Tap(0, RewiredActions.Submit, m_keyboard);
        // Cancel comes from player 1's pad, and the bar still runs it.
        Tap(1, RewiredActions.Cancel, secondPad);
        Assert.Equal(new[] { "FirstTab", "SecondTab", "FirstTab", "Submit", "Cancel" }, m_owner.Calls);
        // After the pad is used, its glyphs show: "A" and "RB".
        Assert.Equal(new[] { "A", "RB" }, new[] { submitGlyph.text, nextGlyph.text });

        // The first tab stays, and the keyboard's glyphs come back.
        Tap(0, RewiredActions.Menu_Previous, m_keyboard);
        // Previous on the first tab calls nothing, so the count stays at 5.
        Assert.Equal(5, m_owner.Calls.Count);
        Assert.Equal(new[] { "Enter", "E" }, new[] { submitGlyph.text, nextGlyph.text });
    }
}
