/*
 * Start builds the race in stages. It waits one frame after spawning the ships and another after
 * the player views, so that their own Start methods have run, and then plays each player's intro.
 * The last intro to end starts the countdown, and GO starts the clock and sets every ship racing.
 * m_racers holds the players first, in player order, then the CPUs, so racer 0 is the first player
 * and is the one the ghost records. After that, Update refreshes times and HUDs, the ships' events
 * drive laps, crashes, the finish and the pause, and the menu's exits are raised as events.
 */
using System.Collections;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

/// <summary>
/// Runs one race on the generated track: it spawns the object tracker, the ships on a grid behind
/// the start line, and per player a camera manager and a HUD, all as its children; then the intro,
/// the countdown, the laps, the finish with its records, the ghost, and the pause with its exits.
/// Every member is set by the scene director after Instantiate, so they are read in Start.
/// </summary>
public class RaceManager : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Signature of the exit events. They are raised only after the time scale is back to 1.
    /// </summary>
    public delegate void RaceManagerEvent();

    /// <summary>
    /// One ship in the race, with its player's views (none for a CPU) and its times.
    /// </summary>
    private class Racer
    {
        public ShipBehavior Ship;
        /// <summary>
        /// -1 marks a CPU. Players get 0 upward in spawn order, and that index also selects the
        /// profile's camera entry and the Rewired player that drives the menu.
        /// </summary>
        public int PlayerIndex = -1;
        public CameraManager CameraManager;
        /// <summary>
        /// Set only for players, in Start. OnDestroy destroys it along with the race.
        /// </summary>
        public CameraGameplay GameplayCamera;
        public ShipHUD HUD;
        public List<float> LapTimes = new List<float>();
        /// <summary>
        /// Meaningful only once LapTimes has an entry: the first lap sets it outright, and later
        /// laps keep the smaller value.
        /// </summary>
        public float BestLapTime;
        /// <summary>
        /// Time.time at GO, then at each pass of the line.
        /// </summary>
        public float LapStartTime;
        /// <summary>
        /// Seconds since GO, kept fixed once the racer has finished.
        /// </summary>
        public float RaceTime;
        /// <summary>
        /// Highest display speed seen before finishing. It is submitted as a record.
        /// </summary>
        public int MaxSpeed;
        /// <summary>
        /// Latches the unlock, so the ship and the HUD are each told only once.
        /// </summary>
        public bool IsBoostUnlocked;
        public bool Finished;
    }

    // Where an open track puts its start line; a loop has it at distance 0.
    private const float m_openTrackStartDistance = 10f;

    /// <summary>
    /// These labels are both the text shown and the keys OnMenuItem switches on, so changing one
    /// changes both.
    /// </summary>
    private const string m_resumeItem = "BACK TO RACE";
    private const string m_mainMenuItem = "MAIN MENU";
    private const string m_trackSelectionItem = "TRACK SELECTION";
    private const string m_pilotSelectionItem = "PILOT SELECTION";
    private const string m_editorItem = "EDITOR";

    [SerializeField] private ShipDefinitionList m_shipDefinitionList;
    [SerializeField] private CameraManager m_cameraManagerPrefab;
    [SerializeField] private ShipHUD m_shipHUDPrefab;
    [SerializeField] private TrackPreview m_minimapPrefab;
    [SerializeField] private GhostRecorder m_ghostPrefab;
    /// <summary>
    /// Compared with each ship's LapCount in Update. The UnlockBoostLap setter can replace it
    /// before the race starts.
    /// </summary>
    [SerializeField] private int m_unlockBoostLap = 2;
    /// <summary>
    /// Countdown shows this many numbers, one a second, before GO.
    /// </summary>
    [SerializeField, Range(1, 10)] private int m_countdownSeconds = 3;
    /// <summary>
    /// Distance from the start line back to the first row.
    /// </summary>
    [SerializeField, Range(0f, 50f)] private float m_gridFirstRowDistance = 4f;
    [SerializeField, Range(0f, 50f)] private float m_gridRowSpacing = 6f;
    /// <summary>
    /// The two ships of a row sit this far either side of the middle, in transversal ratio: 0.25
    /// puts them at 0.25 and 0.75.
    /// </summary>
    [SerializeField, Range(0f, 0.5f)] private float m_gridLaneRatio = 0.25f;
    /// <summary>
    /// Seconds between the last player finishing and the race-over menu opening.
    /// </summary>
    [SerializeField, Range(0f, 30f)] private float m_raceOverMenuDelay = 3f;

    private List<Racer> m_racers = new List<Racer>();
    private GameObjectTracker m_objectTracker;
    private GhostRecorder m_ghostRecorder;
    private GhostPlayer m_ghostPlayer;
    /// <summary>
    /// Not null while the pause or race-over box is open. It blocks a second menu, and OnMenuItem
    /// clears it before acting.
    /// </summary>
    private ItemListBox m_menu;
    private int m_lapNumber;
    /// <summary>
    /// Player intros started and not yet ended. The countdown starts when it drops back to 0.
    /// </summary>
    private int m_introsRunning;
    /// <summary>
    /// Ships finished so far, so each finisher's rank is the value after its own increment.
    /// </summary>
    private int m_finishedCount;
    private float m_raceStartTime;
    /// <summary>
    /// Set at GO. Update does nothing before then.
    /// </summary>
    private bool m_isRacing;
    /// <summary>
    /// Set once every player has finished. From then on, the menu no longer offers the way back to
    /// the race.
    /// </summary>
    private bool m_isRaceOver;

    public event RaceManagerEvent OnExitToMainMenu;
    public event RaceManagerEvent OnExitToTrackSelection;
    public event RaceManagerEvent OnExitToPilotSelection;
    public event RaceManagerEvent OnExitToEditor;

    #endregion

    #region Methods

    //------------------------------------------------------------------------------------------------------------------
    private IEnumerator Start()
    {
        // These members are read here and nowhere else before use. When one is missing, nothing is
        // spawned and the race never starts.
        if (TrackManager == null || PlayerProfile == null || PlayerShipDefinitionIndex == null || m_shipDefinitionList == null
            || m_cameraManagerPrefab == null || m_shipHUDPrefab == null)
        {
            Debug.LogError("Invalid member in race manager.");
            yield break;
        }

        // An open track is run once, from its start line to its finish line.
        m_lapNumber = TrackManager.TrackSpline.Loop ? LapNumber : 1;

        // Made before the ships, as SpawnShips hands it to each of them.
        m_objectTracker = new GameObject("ObjectTracker").AddComponent<GameObjectTracker>();
        m_objectTracker.transform.SetParent(transform);
        m_objectTracker.TrackManager = TrackManager;
        m_objectTracker.LapNumber = m_lapNumber;

        // Ships take spawn order as grid order, so the players start at the front.
        SpawnShips();

        // The recorder needs a track name to save its ghost under.
        if (GhostMode && m_ghostPrefab != null && !string.IsNullOrEmpty(TrackManager.TrackName))
            SpawnGhost(m_racers[0]);

        // The ships make their animators in their Start, and the cameras read them in theirs.
        yield return null;

        // Views are made only for players; a CPU racer keeps a null camera manager and HUD, which
        // the later code checks for.
        SpawnPlayerViews();

        // The camera managers make their cameras in their Start.
        yield return null;

        foreach (Racer racer in m_racers)
        {
            // Every ship is set Ready before any intro plays.
            racer.Ship.SetState(ShipBehavior.EShipState.Ready);
            if (racer.CameraManager != null)
            {
                // The gameplay view is the camera's object or one above it, inactive until shown.
                Transform view = racer.CameraManager.GameplayCamera.transform;
                while (view.GetComponent<CameraGameplay>() == null)
                    view = view.parent;
                racer.GameplayCamera = view.GetComponent<CameraGameplay>();
                // Restores the player's last gameplay camera, which Finish writes back to the
                // profile.
                racer.CameraManager.GameplayCameraIndex = PlayerProfile.CameraIndex[racer.PlayerIndex];
                // Counted for every player before any intro starts.
                ++m_introsRunning;
            }
        }

        // The intros start in a second pass, so one that ends at once cannot bring the count to 0
        // while others have not started.
        foreach (Racer racer in m_racers)
        {
            if (racer.CameraManager != null)
            {
                // Each callback captures its own racer.
                Racer player = racer;
                racer.CameraManager.SwitchToIntro(() => OnIntroComplete(player));
            }
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void SpawnShips()
    {
        // Example for an open track, with the first row at 4 and 5 ships: (5 + 1) / 2 = 3 rows,
        // and (10 - 4) / 3 = 2 units between rows instead of 6. PlaceOnGrid then puts the rows at
        // distances 6, 4 and 2.
        int shipCount = PlayerNumber + CPUNumber;
        // An open track has only its first few units behind the line: the rows close up to fit there.
        float rowSpacing = m_gridRowSpacing;
        if (!TrackManager.TrackSpline.Loop)
            rowSpacing = Mathf.Min(rowSpacing, (m_openTrackStartDistance - m_gridFirstRowDistance) / ((shipCount + 1) / 2));
        for (int i = 0; i < shipCount; ++i)
        {
            Racer racer = new Racer();
            int definitionIndex;
            ShipBehavior.EShipControllerType controllerType;
            if (i < PlayerNumber)
            {
                // Players take the first PlayerNumber slots; PlayerShipDefinitionIndex needs at
                // least that many entries.
                racer.PlayerIndex = i;
                definitionIndex = PlayerShipDefinitionIndex[i];
                // Player i gets the i-th controller type after Player1, and CPUs get AI_Easy
                // offset by DifficultyIndex, so these enum values are read as consecutive.
                controllerType = ShipBehavior.EShipControllerType.Player1 + i;
            }
            else
            {
                // Drawn independently for each CPU, so two CPUs can get the same ship.
                definitionIndex = Random.Range(0, m_shipDefinitionList.Count);
                controllerType = ShipBehavior.EShipControllerType.AI_Easy + DifficultyIndex;
            }

            ShipBehavior ship = Instantiate(m_shipDefinitionList[definitionIndex].shipPrefab);
            // The name ends with the ship's 1-based spawn number.
            ship.name = m_shipDefinitionList[definitionIndex].name + " " + (i + 1);
            ship.transform.SetParent(transform);
            PlaceOnGrid(ship, i, rowSpacing);

            // The tracker goes first: the controller setter hands it to the AI.
            ship.ObjectTracker = m_objectTracker;
            ship.TrackManager = TrackManager;
            // Spreads the hues below 1; with 4 ships they are 0, 0.25, 0.5 and 0.75.
            ship.HueRatio = (float)i / shipCount;
            ship.EnableProjector = true;
            ship.ShipIdx = i;
            ship.ShipDefinitionIndex = definitionIndex;
            ship.IsAudioEnabled = true;
            ship.ControllerType = controllerType;

            // Every handler finds the ship's racer through FindRacer.
            ship.StartLinePassed += OnStartLinePassed;
            ship.JustCrashed += OnJustCrashed;
            ship.JustRespawned += OnJustRespawned;
            ship.StartPressed += OnStartPressed;

            racer.Ship = ship;
            m_racers.Add(racer);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void PlaceOnGrid(ShipBehavior ship, int gridIndex, float rowSpacing)
    {
        // Two ships a row, rows further back from the start line one after the other.
        float distance = (TrackManager.TrackSpline.Loop ? 0f : m_openTrackStartDistance) - m_gridFirstRowDistance - (gridIndex / 2) * rowSpacing;
        // Even grid indices take the lower ratio and odd ones the higher, so each row holds two
        // ships. On a loop the distances are negative, behind the line at 0: index 3 with the
        // defaults is at 0 - 4 - 1 * 6 = -10.
        float transversalRatio = gridIndex % 2 == 0 ? 0.5f - m_gridLaneRatio : 0.5f + m_gridLaneRatio;

        Vector3 point = Vector3.zero, direction = Vector3.zero, normal = Vector3.zero;
        int sectionIndex = 0;
        TrackManager.FindTrackData(distance, transversalRatio, ref point, ref direction, ref normal, ref sectionIndex);
        // Lifted off the surface by the ship's hover height, along the track normal.
        ship.transform.position = point + normal * ship.GetComponent<TrackHover>().HoverHeight;
        ship.transform.rotation = Quaternion.LookRotation(direction, normal);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void SpawnGhost(Racer racer)
    {
        // The recorder and the ghost player are components of the same instance.
        m_ghostRecorder = Instantiate(m_ghostPrefab);
        m_ghostRecorder.transform.SetParent(transform);
        m_ghostRecorder.TrackName = TrackManager.TrackName;
        m_ghostRecorder.Ship = racer.Ship;
        // Records racer 0, the first player's ship.
        m_ghostRecorder.ShipDefinitionIndex = racer.Ship.ShipDefinitionIndex;

        m_ghostPlayer = m_ghostRecorder.GetComponent<GhostPlayer>();
        m_ghostPlayer.TrackName = TrackManager.TrackName;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void SpawnPlayerViews()
    {
        // One array for every camera manager, in racer order.
        ShipBehavior[] ships = new ShipBehavior[m_racers.Count];
        for (int i = 0; i < m_racers.Count; ++i)
            ships[i] = m_racers[i].Ship;

        foreach (Racer racer in m_racers)
        {
            // CPUs get no views.
            if (racer.PlayerIndex < 0)
                continue;

            // Splits the screen by PlayerNumber, so each player's cameras and HUD share a
            // rectangle.
            Rect viewport = ViewportRect(racer.PlayerIndex, PlayerNumber);

            CameraManager cameraManager = Instantiate(m_cameraManagerPrefab);
            cameraManager.transform.SetParent(transform);
            cameraManager.Ships = ships;
            cameraManager.CurrentShip = racer.Ship;
            cameraManager.TrackManager = TrackManager;
            cameraManager.CameraIndex = racer.PlayerIndex;
            cameraManager.ViewportRect = viewport;
            cameraManager.EnableMarketingMode = EnableMarketingMode;
            racer.CameraManager = cameraManager;

            ShipHUD hud = Instantiate(m_shipHUDPrefab);
            hud.transform.SetParent(transform);
            // The HUD cell is the viewport in pixels: a quarter viewport on a 1920 by 1080 screen
            // gives 960 by 540.
            hud.GridCellWidth = viewport.width * Screen.width;
            hud.GridCellHeight = viewport.height * Screen.height;
            // The minimap is made under this object, so it goes with the race.
            hud.Init(m_lapNumber, TrackManager.TrackMetadata, m_minimapPrefab, gameObject);
            // Every HUD part stays hidden until the intro or the countdown shows it.
            hud.ShowRaceInfo = false;
            hud.ShowCountdown = false;
            hud.ShowCrashed = false;
            hud.ShowFinished = false;
            racer.Ship.ShipAnimator.EnergyAlarmUpdate += hud.UpdateEnergyAlarm;
            foreach (Racer other in m_racers)
            {
                // Each HUD marks its own ship apart from the other players' ships and the CPUs.
                TrackPreview.ETrackingObjectType type = other == racer ? TrackPreview.ETrackingObjectType.PlayerOwner
                    : (other.PlayerIndex >= 0 ? TrackPreview.ETrackingObjectType.OtherPlayer : TrackPreview.ETrackingObjectType.AI);
                hud.RegisterObjectInMinimap(other.Ship.gameObject, type);
            }
            racer.HUD = hud;
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private static Rect ViewportRect(int playerIndex, int playerNumber)
    {
        // One player has the screen, two share it top and bottom, three or four take a quarter each,
        // the first at the top left.
        if (playerNumber <= 1)
            return new Rect(0f, 0f, 1f, 1f);
        // Viewport y runs upward, so player 0 of two gets the top half.
        if (playerNumber == 2)
            return new Rect(0f, playerIndex == 0 ? 0.5f : 0f, 1f, 0.5f);
        // With three players, index 2 takes the bottom left and the bottom right stays empty; with
        // four, index 1 takes the top right.
        return new Rect((playerIndex % 2) * 0.5f, playerIndex < 2 ? 0.5f : 0f, 0.5f, 0.5f);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnIntroComplete(Racer racer)
    {
        // Marketing mode changes only player 0's view.
        if (EnableMarketingMode && racer.PlayerIndex == 0)
            racer.CameraManager.SwitchToMarketing();
        else
            racer.CameraManager.SwitchToGameplay();

        racer.HUD.ShowRaceInfo = true;

        // The countdown waits for every player's intro.
        if (--m_introsRunning == 0)
            StartCoroutine(Countdown());
    }

    //------------------------------------------------------------------------------------------------------------------
    private IEnumerator Countdown()
    {
        // With 3 seconds, the countdown shows 3, 2 and 1, each for a second.
        for (int second = m_countdownSeconds; second > 0; --second)
        {
            ShowCountdown(second.ToString());
            yield return new WaitForSeconds(1f);
        }
        ShowCountdown("GO");

        // The clock uses scaled time, so it stands still while the game is paused.
        m_raceStartTime = Time.time;
        m_isRacing = true;
        foreach (Racer racer in m_racers)
        {
            racer.LapStartTime = m_raceStartTime;
            racer.Ship.SetState(ShipBehavior.EShipState.Racing);
        }

        // The ghost player is set together with the recorder, so both start at GO.
        if (m_ghostRecorder != null)
        {
            m_ghostRecorder.StartRecording();
            m_ghostPlayer.StartPlaying();
        }

        // GO stays on screen for one more second.
        yield return new WaitForSeconds(1f);

        foreach (Racer racer in m_racers)
        {
            if (racer.HUD != null)
                racer.HUD.ShowCountdown = false;
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void ShowCountdown(string text)
    {
        foreach (Racer racer in m_racers)
        {
            if (racer.HUD != null)
            {
                racer.HUD.ShowCountdown = true;
                racer.HUD.UpdateCountdown(text);
            }
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void Update()
    {
        if (!m_isRacing)
            return;

        foreach (Racer racer in m_racers)
        {
            ShipBehavior ship = racer.Ship;
            if (!racer.Finished)
            {
                // Only unfinished racers keep counting time and top speed.
                racer.RaceTime = Time.time - m_raceStartTime;
                racer.MaxSpeed = Mathf.Max(racer.MaxSpeed, ship.DisplaySpeed);
            }

            // Once unlocked, the boost stays unlocked even if the ship backs over the line.
            if (!racer.IsBoostUnlocked && ship.LapCount >= UnlockBoostLap)
            {
                racer.IsBoostUnlocked = true;
                ship.IsBoostUnlocked = true;
                if (racer.HUD != null)
                    racer.HUD.UnlockBoost();
            }

            if (racer.HUD != null)
                UpdateHUD(racer);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void UpdateHUD(Racer racer)
    {
        ShipHUD hud = racer.HUD;
        hud.UpdateSpeed(racer.Ship.DisplaySpeed);
        hud.UpdateEnergy(racer.Ship.Energy);
        hud.DisplayWrongWay(racer.Ship.WrongWay);
        hud.UpdateRaceTime(racer.RaceTime);
        // A finished racer's lap timer stays at its last value.
        if (!racer.Finished)
            hud.UpdateLapTime(Time.time - racer.LapStartTime);
        // The rank comes from the tracker's progress order, not from the order of finishing.
        hud.UpdateRanking(m_objectTracker.GetRank(racer.Ship.gameObject), m_racers.Count);

        foreach (Racer other in m_racers)
        {
            TrackProceduralData.TrackData trackData;
            // A ship without track data yet is left off the minimap for this frame.
            if (m_objectTracker.GetTrackingData(other.Ship.gameObject, out trackData))
                hud.UpdateMinimap(other.Ship.gameObject, trackData.Time, trackData.Distance, m_objectTracker.GetRank(other.Ship.gameObject));
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private Racer FindRacer(ShipBehavior ship)
    {
        return m_racers.Find(racer => racer.Ship == ship);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnStartLinePassed(ShipBehavior ship)
    {
        // Every subscribed ship has a racer, since SpawnShips adds both together.
        Racer racer = FindRacer(ship);
        if (racer.Finished)
            return;

        // Example: a best of 62 and a lap of 60 set the best to 60, and the HUD shows 62 - 60 = 2.
        float lapTime = Time.time - racer.LapStartTime;
        racer.LapStartTime = Time.time;
        float previousBestLap = racer.BestLapTime;
        racer.BestLapTime = racer.LapTimes.Count > 0 ? Mathf.Min(previousBestLap, lapTime) : lapTime;
        racer.LapTimes.Add(lapTime);

        if (racer.HUD != null)
        {
            racer.HUD.UpdateBestLapTime(racer.BestLapTime);
            // Positive when this lap beats the best one before it.
            if (racer.LapTimes.Count > 1)
                racer.HUD.DisplayRelativeTimeText(previousBestLap - lapTime);
        }

        // With 3 laps, the pass that brings LapCount to 4 finishes the racer; passes before that
        // refresh the HUD's lap list.
        if (ship.LapCount > m_lapNumber)
            Finish(racer);
        else if (racer.HUD != null)
            racer.HUD.UpdateLaps(racer.LapTimes, m_lapNumber);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void Finish(Racer racer)
    {
        racer.Finished = true;
        racer.RaceTime = Time.time - m_raceStartTime;
        // Ships go on racing on the track after finishing.
        racer.Ship.SetState(ShipBehavior.EShipState.Finished);
        // The ranking is the order the ships finish in.
        int rank = ++m_finishedCount;

        // Recording stops only when racer 0 finishes.
        if (m_ghostRecorder != null && m_racers[0] == racer)
            m_ghostRecorder.StopRecording();

        // A CPU finisher has no HUD, camera or records to update.
        if (racer.PlayerIndex < 0)
            return;

        // In a race with a single ship, the HUD is given 0 instead of a rank.
        racer.HUD.UpdateFinished(m_racers.Count > 1 ? rank : 0);
        racer.HUD.ShowFinished = true;
        if (!(EnableMarketingMode && racer.PlayerIndex == 0))
            racer.CameraManager.SwitchToCinematic();

        bool newBestLap = false, newBestRace = false, newMaxSpeed = false;
        // The flags the profile fills are not read here.
        PlayerProfile.SubmitRaceRecords(TrackManager.TrackName, racer.BestLapTime, racer.RaceTime, racer.MaxSpeed, ref newBestLap, ref newBestRace, ref newMaxSpeed);
        PlayerProfile.CameraIndex[racer.PlayerIndex] = racer.CameraManager.GameplayCameraIndex;
        PlayerProfile.Flush();

        // A finished player's ship is driven by the AI, which has no start button: once every player
        // is through, the exits are offered without being asked for.
        if (m_racers.TrueForAll(other => other.PlayerIndex < 0 || other.Finished))
            StartCoroutine(ShowRaceOverMenu());
    }

    //------------------------------------------------------------------------------------------------------------------
    private IEnumerator ShowRaceOverMenu()
    {
        // Scaled time, so the delay also waits out a pause.
        yield return new WaitForSeconds(m_raceOverMenuDelay);
        m_isRaceOver = true;
        // An open pause menu is left as it is. Because m_isRaceOver is already set, choosing to
        // resume from it reopens the menu without that item.
        if (m_menu == null)
            ShowMenu(0);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnJustCrashed(ShipBehavior ship)
    {
        Racer racer = FindRacer(ship);
        if (racer.HUD != null)
            racer.HUD.ShowCrashed = true;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnJustRespawned(ShipBehavior ship)
    {
        Racer racer = FindRacer(ship);
        if (racer.HUD != null)
            racer.HUD.ShowCrashed = false;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnStartPressed(ShipBehavior ship)
    {
        // Only one menu at a time, whoever presses start.
        if (m_menu != null)
            return;

        // A time scale of 0 also halts the countdown's and race-over delay's WaitForSeconds until
        // the menu closes.
        Time.timeScale = 0f;
        // The player who pressed start drives the menu.
        ShowMenu(FindRacer(ship).PlayerIndex);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void ShowMenu(int playerIndex)
    {
        // Back to the race only while it goes on; the menus and the editor as the scene director
        // listens for them.
        List<string> items = new List<string>();
        if (!m_isRaceOver)
            items.Add(m_resumeItem);
        items.Add(m_mainMenuItem);
        if (EnableTrackSelection)
        {
            items.Add(m_trackSelectionItem);
            items.Add(m_pilotSelectionItem);
        }
        if (FromEditor)
            items.Add(m_editorItem);

        Player player = ReInput.players.GetPlayer(playerIndex);
        // Confirming reads the selected item; cancelling is handled as the resume item.
        m_menu = UiManager.Instance.ShowItemListBox(player, m_isRaceOver ? "RACE OVER" : "PAUSE", null, () => OnMenuItem(playerIndex), () => OnMenuItem(playerIndex, m_resumeItem), items.ToArray(), string.Empty);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnMenuItem(int playerIndex, string item = null)
    {
        // Null means the item comes from the box's selection rather than from cancelling.
        if (item == null)
        {
            // An item picked with the pad or the keyboard is the one moved to.
            if (string.IsNullOrEmpty(m_menu.SelectedItem))
                m_menu.RefreshSelectedItem();
            item = m_menu.SelectedItem;
        }
        // Cleared first, so the default branch can open a new box and a later start press is not
        // blocked.
        m_menu = null;

        switch (item)
        {
            case m_mainMenuItem:
                Exit(OnExitToMainMenu);
                break;
            case m_trackSelectionItem:
                Exit(OnExitToTrackSelection);
                break;
            case m_pilotSelectionItem:
                Exit(OnExitToPilotSelection);
                break;
            case m_editorItem:
                Exit(OnExitToEditor);
                break;
            // Covers resume and cancel.
            default:
                // After the race there is nothing to go back to: the exits stay on offer.
                if (m_isRaceOver)
                    ShowMenu(playerIndex);
                else
                    Time.timeScale = 1f;
                break;
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void Exit(RaceManagerEvent exitEvent)
    {
        // The time scale is restored before the listeners run.
        Time.timeScale = 1f;
        if (exitEvent != null)
            exitEvent();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnDestroy()
    {
        // Restores the time scale if the race is destroyed while paused.
        Time.timeScale = 1f;
        // The sparks pool is shared by every ship, and its sparks go with these ships.
        ShipAnimator.ClearCollisionSparksPool();
        // The menu and the gameplay cameras are the only views not made under this object.
        if (m_menu != null)
            Destroy(m_menu.gameObject);
        // Cameras of CPU racers were never found, so they are skipped.
        foreach (Racer racer in m_racers)
        {
            if (racer.GameplayCamera != null)
                Destroy(racer.GameplayCamera.gameObject);
        }
    }

    #endregion

    #region Properties

    //------------------------------------------------------------------------------------------------------------------
    public bool FromEditor { private get; set; }
    public TrackManager TrackManager { private get; set; }
    public bool EnableMarketingMode { private get; set; }
    /// <summary>
    /// Used only on a loop; an open track is raced once.
    /// </summary>
    public int LapNumber { private get; set; }
    /// <summary>
    /// The first PlayerNumber ships are players, and views are laid out for this many.
    /// </summary>
    public int PlayerNumber { private get; set; }
    public List<int> PlayerShipDefinitionIndex { private get; set; }
    public int CPUNumber { private get; set; }
    public int DifficultyIndex { private get; set; }
    public bool GhostMode { private get; set; }
    public bool EnableTrackSelection { private get; set; }
    /// <summary>
    /// Gives the camera choice at the start and takes the records and the camera choice when a
    /// player finishes.
    /// </summary>
    public PlayerProfile PlayerProfile { private get; set; }

    //------------------------------------------------------------------------------------------------------------------
    public int UnlockBoostLap
    {
        // Read every frame in Update, so a change made during the race takes effect at once.
        private get { return m_unlockBoostLap; }
        set { m_unlockBoostLap = value; }
    }

    #endregion
}
