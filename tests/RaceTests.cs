/*
 * Runs the race manager as the scene director sets it up, on a small generated loop with one boost
 * pad, saved as "Ring" under the profile "Pilot". StartRace instantiates the prefab, fills in its
 * settings and exit events, steps three frames, and replaces m_race and m_tracker, which every
 * helper reads. Exits record their destination in m_exits and destroy the race. Tests step frame
 * by frame through StepUntil, whose frame cap fails a run that never reaches its goal, and steer
 * with Steer, which aims the turn axis at the track centre ahead. They then check the countdown,
 * laps, boost, crashes, wrong way, ghosts, pause exits, cameras and split screen through HUD
 * texts, tracking data and ship state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The race through RaceManager, built by the host and set up as the scene director does, on a
/// small generated loop with a boost pad.
/// </summary>
public class RaceTests : EngineTest
{
    private const string TrackName = "Ring";

    private readonly TrackManager m_track;
    private readonly PlayerProfileManager m_profiles;
    private readonly RaceManager m_racePrefab;
    /// <summary>
    /// Destinations in the order the race's exit events fired.
    /// </summary>
    private readonly List<string> m_exits = new List<string>();
    /// <summary>
    /// Replaced by each StartRace and destroyed by Exit, after which it compares equal to null.
    /// </summary>
    private RaceManager m_race;
    private GameObjectTracker m_tracker;

    public RaceTests()
    {
        Dialogs.Build(Ui.Canvas("Canvas").transform);
        m_track = Tracks.TrackManager();
        m_profiles = new GameObject("PlayerProfileManager").AddComponent<PlayerProfileManager>();
        // Set through reflection before any load or save, so all profile files go under this one
        // name.
        SetField(m_profiles, "m_playerProfileName", "Pilot");
        m_racePrefab = Race.RaceManagerPrefab(Menus.Ships());
        EngineHost.Step();

        // A loop of about 390 units, 16 wide, of four quarter turns, the far one over a rise; a boost
        // pad where the editor puts it, on the centre at the end of the first turn, so in the second's.
        Bezier spline = m_track.TrackSplineCopy;
        spline.SetInitialCurve(new[] { new Vector3(0, 0, -60), new Vector3(60, 0, -60), new Vector3(60, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(60, 0, 60), new Vector3(0, 10, 60) }, Vector3.up, 0f, 16f);
        spline.AppendCurve(new[] { new Vector3(-60, 10, 60), new Vector3(-60, 0, 0) }, Vector3.up, 0f, 16f);
        spline.Loop = true;
        // Closing the loop and moving the last control point brings the final curve back to the
        // first curve's start at (0, 0, -60) from (-60, 0, -60).
        spline.SetControlPoint(spline.ControlPointCount - 1, new Vector3(-60, 0, -60));
        m_track.TrackSpline = spline;
        // Generated once bare, then again after the boost pad is registered, so the pad becomes
        // part of the generated track.
        Generate();
        m_track.RegisterModifierSaveData(0, new[] { new TrackModifier.ModifierSaveData { m_type = TrackModifier.EModifierType.BoostPad, m_coordinates = new Vector2(1f, 0.5f) } });
        Generate();
        // Saved as the editor does, so the race has a track name and a minimap.
        m_track.SaveTrack(TrackName, m_track.TrackLength);
    }

    private void Generate()
    {
        m_track.StartGenerateTrack(false);
        // Capped at 2000 frames. The assert fails a generation that never ends instead of hanging.
        for (int frames = 0; m_track.IsGeneratingTrack && frames < 2000; frames++)
            EngineHost.Step();
        Assert.False(m_track.IsGeneratingTrack);
    }

    //------------------------------------------------------------------------------------------------------------------
    // Instantiated and set up as SceneDirector.EndPlayTrack does; the exits destroy the race as it does.
    private RaceManager StartRace(int players = 1, int cpus = 0, int laps = 2, int difficulty = 0, bool ghost = false, bool fromEditor = false, bool trackSelection = false)
    {
        m_race = Object.Instantiate(m_racePrefab);
        // Player n gets ship n, so the ship list is 0 to players - 1.
        List<int> ships = Enumerable.Range(0, players).ToList();
        m_race.FromEditor = fromEditor;
        m_race.TrackManager = m_track;
        m_race.EnableMarketingMode = false;
        m_race.LapNumber = laps;
        m_race.PlayerNumber = ships.Count;
        m_race.PlayerShipDefinitionIndex = ships;
        m_race.CPUNumber = cpus;
        m_race.DifficultyIndex = difficulty;
        m_race.GhostMode = ghost;
        m_race.OnExitToMainMenu += () => Exit("main menu");
        m_race.EnableTrackSelection = trackSelection;
        // Only the editor path unlocks boost from lap 1. Otherwise the boost test shows it locked
        // until lap 2.
        if (fromEditor)
            m_race.UnlockBoostLap = 1;
        // The track selection and pilot selection exits are only hooked up when track selection is
        // on, and the editor exit only from the editor.
        if (trackSelection)
        {
            m_race.OnExitToTrackSelection += () => Exit("track selection");
            m_race.OnExitToPilotSelection += () => Exit("pilot selection");
        }
        m_race.PlayerProfile = m_profiles.PlayerProfile;
        m_profiles.LoadPlayerProfile();
        if (fromEditor)
            m_race.OnExitToEditor += () => Exit("editor");

        // Three frames let the race build its ships, HUDs and tracker before they are read.
        EngineHost.Step(3);
        // The tracker is looked up after those frames, from the new race.
        m_tracker = m_race.GetComponentInChildren<GameObjectTracker>();
        return m_race;
    }

    private void Exit(string where)
    {
        m_exits.Add(where);
        // Destroying from inside the event makes m_race compare equal to null from then on.
        Object.Destroy(m_race.gameObject);
    }

    private ShipBehavior[] Ships()
    {
        return m_race.GetComponentsInChildren<ShipBehavior>();
    }

    private ShipHUD[] HUDs()
    {
        // Includes inactive HUDs.
        return m_race.GetComponentsInChildren<ShipHUD>(true);
    }

    private static string Text(ShipHUD hud, string name)
    {
        // Single throws unless exactly one text under the HUD has that name.
        return hud.GetComponentsInChildren<Text>(true).Single(text => text.name == name).text;
    }

    private static bool Shown(ShipHUD hud, string name)
    {
        // Uses activeInHierarchy, so a child under a hidden parent counts as hidden.
        return hud.GetComponentsInChildren<Transform>(true).Single(child => child.name == name).gameObject.activeInHierarchy;
    }

    private TrackProceduralData.TrackData Tracking(ShipBehavior ship)
    {
        TrackProceduralData.TrackData data;
        // Fails the test when the ship is not tracked.
        Assert.True(m_tracker.GetTrackingData(ship.gameObject, out data));
        return data;
    }

    // Frames until the condition holds, at most the given seconds of game time.
    private static void StepUntil(Func<bool> done, float seconds, Action eachFrame = null)
    {
        // Counts seconds as 60 frames each. done is checked again after the loop, so a run that
        // hits the cap fails.
        for (int frame = 0; !done() && frame < seconds * 60; ++frame)
        {
            if (eachFrame != null)
                eachFrame();
            EngineHost.Step();
        }
        Assert.True(done());
    }

    private void StepUntilRacing(ShipBehavior ship)
    {
        StepUntil(() => ship.IsState(ShipBehavior.EShipState.Racing), 10);
    }

    // What a pilot does with the stick: turns toward the track centre some way ahead (behind, for a
    // negative distance), the accelerator held.
    private void Steer(ShipBehavior ship, float ahead = 8f, int player = 0)
    {
        Vector3 point = Vector3.zero, direction = Vector3.zero, normal = Vector3.zero;
        int section = 0;
        // The target is the point at the given distance beyond the ship's tracked distance, at
        // transversal 0.5, the centre.
        m_track.FindTrackData(Tracking(ship).Distance + ahead, 0.5f, ref point, ref direction, ref normal, ref section);
        float angle = Utils.VectorHelper.SignedAngle(ship.transform.forward, point - ship.transform.position, ship.transform.up);
        // The signed angle around the ship's up, scaled so 20 degrees or more turns fully. For
        // example, 10 degrees gives 0.5 and -30 degrees gives -1.
        InputHost.SetAxis(player, RewiredActions.Gameplay_Turn, Mathf.Clamp(angle / 20f, -1f, 1f));
        // The accelerator stays held after the last Steer call, since nothing releases it.
        InputHost.SetButton(player, RewiredActions.Gameplay_Accelerate, true);
    }

    private static void Tap(int action, int player = 0)
    {
        InputHost.SetButton(player, action, true);
        EngineHost.Step();
        InputHost.SetButton(player, action, false);
        EngineHost.Step();
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void ATwoLapRaceOfAPlayerAndACpuEndsInARankingAndWritesTheRecords()
    {
        StartRace(players: 1, cpus: 1);
        // Ships come back as the player first, then the CPU.
        ShipBehavior player = Ships()[0], cpu = Ships()[1];
        ShipHUD hud = HUDs().Single();
        Assert.Equal(ShipBehavior.EShipControllerType.AI_Easy, cpu.ControllerType);

        // The countdown shows after the intro, then the race starts on GO.
        List<string> countdown = new List<string>();
        // A countdown text is collected only when it differs from the last one collected, so each
        // number appears once.
        StepUntil(() => player.IsState(ShipBehavior.EShipState.Racing), 10, () =>
        {
            if (Shown(hud, "Countdown") && (countdown.Count == 0 || countdown.Last() != Text(hud, "Countdown")))
                countdown.Add(Text(hud, "Countdown"));
        });
        Assert.Equal(new[] { "3", "2", "1" }, countdown);
        Assert.Equal("GO", Text(hud, "Countdown"));
        Assert.True(cpu.IsState(ShipBehavior.EShipState.Racing));

        // Accelerating drives the player's ship along the track; its speed shows.
        float start = Tracking(player).Distance;
        // The lap count becomes 1 when the ship first crosses the line from the grid.
        StepUntil(() => player.LapCount == 1 && Tracking(player).Distance > 30, 5, () => Steer(player));
        Assert.True(int.Parse(Text(hud, "speedText")) > 0);
        Assert.Equal("1/2", Text(hud, "lapNumberText"));
        // Switches player 0's view once. The profile later holds camera index 1.
        Tap(RewiredActions.Gameplay_Camera);

        List<ShipBehavior> finishers = new List<ShipBehavior>();
        // Player and CPU are added to finishers as each one finishes, so list order gives the
        // ranking.
        StepUntil(() => finishers.Count == 2, 60, () =>
        {
            if (!player.Finished)
                Steer(player);
            foreach (ShipBehavior ship in new[] { player, cpu })
                if (ship.Finished && !finishers.Contains(ship))
                    finishers.Add(ship);
        });
        // Two laps done leaves the count at 3, one past the finished lap.
        Assert.Equal(3, player.LapCount);
        Assert.True(Shown(hud, "Finished"));
        Assert.Equal(finishers.IndexOf(player) == 0 ? "1ST POSITION" : "2ND POSITION", Text(hud, "FinishedRanking"));
        // The finished ship goes on with the autopilot, seen by the cinematic cameras.
        Assert.Equal(ShipBehavior.EShipControllerType.AI_RaceFinished, player.ControllerType);
        CameraManager cameras = m_race.GetComponentInChildren<CameraManager>();
        Assert.NotSame(cameras.GameplayCamera, cameras.CurrentCamera);

        // The profile file holds the records and the gameplay view chosen.
        PlayerProfileManager reloaded = new GameObject("Reloaded").AddComponent<PlayerProfileManager>();
        SetField(reloaded, "m_playerProfileName", "Pilot");
        EngineHost.Step();
        Assert.Equal(SaveFileObject.EResultCode.Success, reloaded.LoadPlayerProfile());
        bool newLap = false, newRace = false, newSpeed = false;
        // The worst times and zero speed are submitted, so the stored records come back.
        PlayerProfile.SRaceRecords records = reloaded.PlayerProfile.SubmitRaceRecords(TrackName, float.MaxValue, float.MaxValue, 0, ref newLap, ref newRace, ref newSpeed);
        // A best lap of at least 3 s and no more than half the best two-lap race time.
        Assert.InRange(records.BestLapTime, 3f, records.BestRaceTime / 2f);
        Assert.Equal(Utils.TextHelper.FormatTime(records.BestLapTime, "h", "'", "\"", "---"), Text(hud, "bestLapTimeText"));
        Assert.True(records.MaxSpeed > 0);
        Assert.Equal(1, reloaded.PlayerProfile.CameraIndex[0]);

        // With every player through, the exits are offered without the start button.
        StepUntil(() => Object.FindObjectsOfType<ItemListBox>().Length == 1, 5);
        Assert.Equal(new[] { "MAIN MENU" }, Items());
        Pick("MAIN MENU");
        Assert.Equal(new[] { "main menu" }, m_exits);
        // Only lines starting with "Log" are allowed in the log.
        Assert.Equal(new string[0], Log.Where(l => !l.StartsWith("Log")).Distinct().ToArray());
    }

    [Theory]
    [InlineData(0, ShipBehavior.EShipControllerType.AI_Easy)]
    [InlineData(1, ShipBehavior.EShipControllerType.AI_Medium)]
    [InlineData(2, ShipBehavior.EShipControllerType.AI_Hard)]
    public void TheCpuDrivesALapWithoutHelpAtEachDifficulty(int difficulty, ShipBehavior.EShipControllerType controller)
    {
        // Difficulty 0, 1 and 2 give the Easy, Medium and Hard CPU controllers.
        StartRace(players: 1, cpus: 1, laps: 1, difficulty: difficulty);
        ShipBehavior cpu = Ships()[1];
        Assert.Equal(controller, cpu.ControllerType);

        StepUntilRacing(cpu);
        StepUntil(() => cpu.Finished, 40);
        // One lap finished leaves the count at 2.
        Assert.Equal(2, cpu.LapCount);
    }

    [Fact]
    public void OnAnOpenTrackTheRaceIsOneRunFromItsStartLineToItsFinishLine()
    {
        Bezier spline = m_track.TrackSplineCopy;
        // Opening the spline and regenerating turns the loop into a track with a start and an end.
        spline.Loop = false;
        m_track.TrackSpline = spline;
        Generate();
        StartRace(players: 1, cpus: 4, laps: 3, difficulty: 2);
        ShipBehavior[] ships = Ships();

        // Five ships in three rows between the start of the track and its line, 10 units on.
        Assert.Equal(new[] { 6f, 6f, 4f, 4f, 2f }, ships.Select(ship => Mathf.Round(Tracking(ship).Distance)));

        // Three laps asked for, yet the CPUs are through at the finish line.
        StepUntilRacing(ships[0]);
        // All four CPUs must finish within 40 s.
        StepUntil(() => ships.Skip(1).All(ship => ship.Finished), 40);
    }

    [Fact]
    public void BoostIsLockedUntilItsLapThenDrainsEnergyAndABoostPadBoostsForFree()
    {
        StartRace(laps: 3);
        ShipBehavior ship = Ships()[0];
        ShipHUD hud = HUDs().Single();
        StepUntilRacing(ship);

        // The pad, at the end of the first turn, boosts the ship driving over it.
        bool boostedOnPad = false;
        // The flag stays true once set on any frame, since the pad's boost ends before the check.
        StepUntil(() => ship.LapCount == 1 && Tracking(ship).Distance > 100, 10, () => { Steer(ship); boostedOnPad |= ship.IsBoosting; });
        Assert.True(boostedOnPad);
        // Energy is still full, so the pad's boost cost nothing.
        Assert.Equal(1f, ship.Energy);

        // On the first lap the boost button does nothing.
        StepUntil(() => !ship.IsBoosting && Tracking(ship).Distance > 150, 10, () => Steer(ship));
        Tap(RewiredActions.Gameplay_Boost);
        Assert.False(ship.IsBoosting);
        Assert.False(ship.IsBoostUnlocked);
        Assert.False(Shown(hud, "boostUnlockedText"));

        // From the second lap on it boosts, and the boost costs energy.
        StepUntil(() => ship.LapCount == 2, 20, () => Steer(ship));
        // One more frame for the HUD to show the unlock.
        EngineHost.Step();
        Assert.True(ship.IsBoostUnlocked);
        Assert.True(Shown(hud, "boostUnlockedText"));
        Tap(RewiredActions.Gameplay_Boost);
        Assert.True(ship.IsBoosting);
        StepUntil(() => !ship.IsBoosting, 5, () => Steer(ship));
        // One full boost drains energy to 0.7, checked to two decimals.
        Assert.Equal(0.7f, ship.Energy, 2);
    }

    [Fact]
    public void WallHitsCostEnergyUntilTheShipCrashesThenRespawnPutsItBackOnTheTrack()
    {
        StartRace();
        ShipBehavior ship = Ships()[0];
        ShipHUD hud = HUDs().Single();
        StepUntilRacing(ship);

        // Straight on into the outer wall of the first turn.
        InputHost.SetButton(0, RewiredActions.Gameplay_Accelerate, true);
        StepUntil(() => ship.Energy < 1f, 10);
        // The track is 16 wide, so half of it is 8. At the first energy loss the ship's edge is at
        // the wall: for example, a ratio of 0.9 and a radius of 0.8 give 0.9 + 0.1 = 1.0.
        Assert.Equal(1f, Mathf.Abs(Tracking(ship).TransversalRatio) + ship.GetRadius() / 8f, 1);
        StepUntil(() => ship.IsState(ShipBehavior.EShipState.Crashed), 30);
        Assert.True(Shown(hud, "Crashed"));

        Tap(RewiredActions.Gameplay_Respawn);
        Assert.True(ship.IsState(ShipBehavior.EShipState.Racing));
        // Respawning restores energy to 0.5, not full.
        Assert.Equal(0.5f, ship.Energy);
        Assert.False(Shown(hud, "Crashed"));
        Assert.Equal(0f, Tracking(ship).TransversalRatio, 1);
        // Back on the centre line, at hover height above the track along its normal.
        Assert.Equal(ship.HoverHeight, Vector3.Dot(ship.transform.position - Tracking(ship).TrackProjection, Tracking(ship).TrackNormal), 1);
    }

    [Fact]
    public void DrivingBackwardsIsFlaggedAndCrossingTheLineBackwardsCountsNoLap()
    {
        StartRace();
        ShipBehavior ship = Ships()[0];
        ShipHUD hud = HUDs().Single();
        StepUntilRacing(ship);
        // Crosses the line forward, then goes 10 units into lap 1.
        StepUntil(() => ship.LapCount == 1 && Tracking(ship).Distance > 10, 5, () => Steer(ship));

        // Turned round and back over the line: the crossing is taken back.
        StepUntil(() => ship.WrongWay, 5, () => Steer(ship, -8f));
        EngineHost.Step();
        Assert.True(Shown(hud, "wrongWayText"));
        // Crossing the line backwards takes the lap count back to 0.
        StepUntil(() => ship.LapCount == 0, 10, () => Steer(ship, -8f));

        // Forward over it again: the lap the ship is on is still the first.
        StepUntil(() => ship.LapCount == 1 && Tracking(ship).Distance > 20, 10, () => Steer(ship));
        EngineHost.Step();
        Assert.False(Shown(hud, "wrongWayText"));
        Assert.Equal("1/2", Text(hud, "lapNumberText"));
        // The best lap text stays disabled, since no lap was completed.
        Assert.False(hud.GetComponentsInChildren<Text>(true).Single(text => text.name == "bestLapTimeText").enabled);
    }

    [Fact]
    public void ARaceInGhostModeSavesItsGhostAndTheNextRacePlaysIt()
    {
        StartRace(laps: 1, ghost: true);
        ShipBehavior ship = Ships()[0];
        StepUntilRacing(ship);
        // 120 frames is two seconds of game time at 60 frames a second.
        for (int frame = 0; frame < 120; ++frame)
        {
            Steer(ship);
            EngineHost.Step();
        }
        Vector3 twoSecondsIn = ship.transform.position;
        StepUntil(() => ship.Finished, 30, () => Steer(ship));
        Assert.True(File.Exists(Path.Combine(DataPath, "Ghosts", TrackName + ".sav")));
        // The first race is destroyed, and a frame passes before the second one is made.
        Object.Destroy(m_race.gameObject);
        EngineHost.Step();

        StartRace(laps: 1, ghost: true);
        GhostPlayer ghost = m_race.GetComponentInChildren<GhostPlayer>();
        Assert.True(ghost.GhostSaveDataLoaded);
        // The ghost's model is hidden before the race starts.
        Assert.False(ghost.GetComponentInChildren<ShipAnimator>(true).gameObject.activeInHierarchy);
        StepUntilRacing(Ships()[0]);
        EngineHost.Step(120);
        Assert.True(ghost.GetComponentInChildren<ShipAnimator>().gameObject.activeInHierarchy);
        // Two seconds into the second race, the ghost is within 1 unit of where the ship was two
        // seconds into the first.
        Assert.True(Vector3.Distance(twoSecondsIn, ghost.transform.position) < 1f);
    }

    [Fact]
    public void FromTheEditorThePauseOffersEveryExitAndEachFiresItsEventOnce()
    {
        foreach (string exit in new[] { "main menu", "track selection", "pilot selection", "editor" })
        {
            // A fresh race for each exit, since each exit destroys the race.
            StartRace(fromEditor: true, trackSelection: true);
            StepUntilRacing(Ships()[0]);
            Tap(RewiredActions.Default_Start);
            Assert.Equal(new[] { "BACK TO RACE", "MAIN MENU", "TRACK SELECTION", "PILOT SELECTION", "EDITOR" }, Items());

            // Items are labelled in upper case, so the exit name is upper-cased to pick one.
            Pick(exit.ToUpper());
            Assert.Equal(new[] { exit }, m_exits);
            Assert.True(m_race == null);
            Assert.Empty(Object.FindObjectsOfType<ICameraCustom>());
            // Time scale is back to 1 after leaving from the pause.
            Assert.Equal(1f, Time.timeScale);
            m_exits.Clear();
        }
    }

    [Fact]
    public void OutsideTheEditorThePauseOffersTheRaceAndTheMainMenuAndHoldsTheRace()
    {
        StartRace();
        ShipBehavior ship = Ships()[0];
        StepUntilRacing(ship);
        Tap(RewiredActions.Default_Start);
        Assert.Equal(new[] { "BACK TO RACE", "MAIN MENU" }, Items());

        InputHost.SetButton(0, RewiredActions.Gameplay_Accelerate, true);
        Vector3 position = ship.transform.position;
        EngineHost.Step(30);
        // The accelerator is held for 30 frames, yet the ship does not move while paused.
        Assert.Equal(position, ship.transform.position);

        Pick("BACK TO RACE");
        Assert.Empty(m_exits);
        // Going back closes the list box, and the held accelerator moves the ship again.
        Assert.Empty(Object.FindObjectsOfType<ItemListBox>());
        EngineHost.Step(30);
        Assert.NotEqual(position, ship.transform.position);
    }

    [Fact]
    public void TheCameraActionCyclesTheGameplayViews()
    {
        StartRace();
        StepUntilRacing(Ships()[0]);
        CameraManager cameras = m_race.GetComponentInChildren<CameraManager>();
        Assert.Same(cameras.GameplayCamera, cameras.CurrentCamera);

        // Each view moves the camera to its own place by the ship.
        List<int> views = new List<int> { cameras.GameplayCameraIndex };
        List<Vector3> places = new List<Vector3> { cameras.GameplayCamera.transform.position };
        for (int i = 0; i < 3; ++i)
        {
            Tap(RewiredActions.Gameplay_Camera);
            EngineHost.Step(60);
            views.Add(cameras.GameplayCameraIndex);
            places.Add(cameras.GameplayCamera.transform.position);
        }
        // Three taps cycle through the three views and wrap back to 0.
        Assert.Equal(new[] { 0, 1, 2, 0 }, views);
        // Distances between consecutive camera positions, rounded: 4 from view 0 to 1, 12 from 1
        // to 2, and 8 from 2 back to 0.
        Assert.Equal(new[] { 4f, 12f, 8f }, places.Skip(1).Select((place, i) => Mathf.Round(Vector3.Distance(places[i], place))));
    }

    [Fact]
    public void TwoPlayersGetAViewportEachFollowingTheirShip()
    {
        StartRace(players: 2);
        ShipBehavior[] ships = Ships();
        StepUntilRacing(ships[0]);
        for (int frame = 0; frame < 60; ++frame)
        {
            // Only player 1 is steered, so player 0's ship stays on the grid.
            Steer(ships[1], player: 1);
            EngineHost.Step();
        }

        CameraManager[] cameras = m_race.GetComponentsInChildren<CameraManager>();
        // Player 0 gets the top half of the screen and player 1 the bottom half.
        Assert.Equal(new[] { new Rect(0f, 0.5f, 1f, 0.5f), new Rect(0f, 0f, 1f, 0.5f) }, cameras.Select(manager => manager.CurrentCamera.rect));
        Assert.Equal(new[] { Screen.height / 2f, Screen.height / 2f }, HUDs().Select(hud => hud.GridCellHeight));
        Assert.True(Vector3.Distance(ships[0].transform.position, cameras[0].CurrentCamera.transform.position) < 15f);
        Assert.True(Vector3.Distance(ships[1].transform.position, cameras[1].CurrentCamera.transform.position) < 15f);
        // Only the steered ship has crossed the line: player 0 is still at 0, player 1 at 1.
        Assert.Equal(new[] { 0, 1 }, ships.Select(ship => ship.LapCount));
    }

    [Fact]
    public void AShipModelWithoutSmokeAnimatesAndAWobblerAwayFromTheOriginKeepsItsModelInPlace()
    {
        // No smoke prefab nor origin, which the animator takes as optional.
        new GameObject("Animator").AddComponent<ShipAnimator>();
        // A model with a linear spring, on a ship far from the world origin.
        GameObject ship = new GameObject("Ship");
        ship.transform.position = new Vector3(100f, 0f, 50f);
        GameObject model = new GameObject("Model");
        model.transform.SetParent(ship.transform, false);
        ShipWobbler wobbler = model.AddComponent<ShipWobbler>();
        // A linear spring on all three axes, set through reflection.
        SetField(wobbler, "m_linearAxisMultiplier", Vector3.one);
        SetField(wobbler, "m_linearSpringConstant", 1f);

        for (int frame = 0; frame < 10; ++frame)
        {
            EngineHost.Step();
            // Checked on every frame: the model stays within 0.01 of its parent despite the ship's
            // distance from the origin.
            Assert.True(model.transform.localPosition.magnitude < 0.01f);
        }
        Assert.Empty(Log.Where(l => l.StartsWith("Exception")));
    }

    //------------------------------------------------------------------------------------------------------------------
    private static string[] Items()
    {
        // Single throws unless exactly one list box exists. The labels come back in button order.
        ItemListBox box = Object.FindObjectsOfType<ItemListBox>().Single();
        return box.GetComponentsInChildren<ItemListButton>().Select(item => item.GetComponentInChildren<Text>().text).ToArray();
    }
}
