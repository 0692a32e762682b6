/*
 * Drives the game's top-level flow between the main menu, the track editor and a race. Start loads
 * an optional tracks bundle and the player profile, then wires the main menu's callbacks to
 * StartEditor and PlayTrack. Playing a track is a short state machine: PlayTrack stores the
 * settings and starts track generation. Update then polls the track manager each frame through
 * environment generation and decoration, and EndPlayTrack builds the race manager and returns to
 * Idle. The exit events of the race manager and the editor are chained so that teardown runs
 * before the next screen is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StateMachine;
using UnityEngine;

public class SceneDirector : StateBehaviour
{
    #region Fields

    /// <summary>
    /// Stage of the play flow that Update is polling. Idle is 0, so a new director starts idle, and
    /// Update does nothing until StartPlayTrack changes the state.
    /// </summary>
    private enum EPlayFlowState
    {
        Idle = 0,
        GenerateTrack,
        GenerateEnvironment,
        DecorateTrack,
    }

    [SerializeField] private TrackManager m_trackManager;
    [SerializeField] private TrackEditor m_trackEditorPrefab;
    [SerializeField] private RaceManager m_raceManagerPrefab;
    [SerializeField] private PlayerProfileManager m_playerProfileManager;
    [SerializeField] private MainMenuManager m_mainMenuManager;
    /// <summary>
    /// File name inside the streaming assets folder. Leaving it empty skips bundle loading.
    /// </summary>
    [SerializeField] private string m_defaultTracksBundleName;
    [SerializeField] private bool m_enableMarketingMode;
    [SerializeField] private bool m_enableEditor = true;

    /// <summary>
    /// Holds the current play request. It is a struct passed by value, so methods that receive it
    /// as a parameter work on a copy.
    /// </summary>
    private SPlayTrackSettings m_playTrackSettings = new SPlayTrackSettings();
    private TrackEditor m_trackEditorInstance;
    private RaceManager m_raceManagerInstance;
    private AssetBundle m_defaultTracksBundle;

    private EPlayFlowState m_playFlowState;

    #endregion

    #region Methods

    //------------------------------------------------------------------------------------------------------------------
    private void Start()
    {
        // Stops before anything is loaded or shown if a required reference is missing. The track
        // manager and editor prefab are checked later, where they are used.
        if (m_mainMenuManager == null || m_raceManagerPrefab == null || m_playerProfileManager == null)
        {
            Debug.LogError("Invalid member in scene director.");
            return;
        }

        // Load default tracks bundle.
        if (!string.IsNullOrEmpty(m_defaultTracksBundleName))
        {
            string bundlePath = Path.Combine(Application.streamingAssetsPath, m_defaultTracksBundleName);
            // A missing file leaves m_defaultTracksBundle null, and the menu then receives null as
            // its bundle.
            if (File.Exists(bundlePath))
            {
                m_defaultTracksBundle = AssetBundle.LoadFromFile(bundlePath);
            }
        }

        // Try loading the player profile. Create a new one if it doesn't exist.
        if (m_playerProfileManager.LoadPlayerProfile() == SaveFileObject.EResultCode.Error_FileNotFound)
            m_playerProfileManager.SavePlayerProfile();

        ShowMainMenu();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void Update()
    {
        // Each frame checks only the busy flag of the current stage. A stage ends when the track
        // manager reports its work done, and each branch then starts the next stage or finishes
        // the flow.
        if (m_playFlowState != EPlayFlowState.Idle)
        {
            switch (m_playFlowState)
            {
                case EPlayFlowState.GenerateTrack:
                    {
                        // From here: when environment is wanted, a menu track starts generating it
                        // with true for skipDecoration, while an editor track only waits for it.
                        // Without environment, the race starts right away.
                        if (m_trackManager.IsGeneratingTrack == false)
                        {
                            if (m_playTrackSettings.GenerateEnvironment)
                            {
                                if (!m_playTrackSettings.FromEditor)
                                    StartGenerateEnvironment(true);
                                else
                                    StartWaitForEnvironment();
                            }
                            else
                                EndPlayTrack(m_playTrackSettings);
                        }
                    }
                    break;
                case EPlayFlowState.GenerateEnvironment:
                    {
                        if (m_trackManager.IsGeneratingEnvironment == false)
                        {
                            // Only menu tracks get a decoration stage, and editor tracks go
                            // straight to the race. Inside this branch FromEditor is false, so the
                            // pass count is always 1.
                            if (!m_playTrackSettings.FromEditor)
                                StartDecorateTrack(m_playTrackSettings, m_playTrackSettings.FromEditor ? 0 : 1);
                            else
                                EndPlayTrack(m_playTrackSettings);
                        }
                    }
                    break;
                case EPlayFlowState.DecorateTrack:
                    {
                        if (m_trackManager.IsDecoratingTrack == false)
                            EndPlayTrack(m_playTrackSettings);
                    }
                    break;
                default:
                    break;
            }
        }
    }
    
    //------------------------------------------------------------------------------------------------------------------
    private void ShowMainMenu()
    {
        // Plain assignment replaces earlier callbacks, so showing the menu again does not add
        // duplicate handlers.
        m_mainMenuManager.OnStartEditor = StartEditor;
        m_mainMenuManager.OnPlayTrack = PlayTrack;
        m_mainMenuManager.DefaultTracksBundle = m_defaultTracksBundle;
        m_mainMenuManager.TrackManager = m_trackManager;
        m_mainMenuManager.EnableEditor = m_enableEditor;
        m_mainMenuManager.gameObject.SetActive(true);
        m_mainMenuManager.DisplayStartPage();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void ShowTrackSelection()
    {
        m_mainMenuManager.gameObject.SetActive(true);
        m_mainMenuManager.DisplayTrackSelectionPage();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void ShowPilotSelection()
    {
        m_mainMenuManager.gameObject.SetActive(true);
        m_mainMenuManager.DisplayPilotSelectionPage();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartEditor()
    {
        m_mainMenuManager.gameObject.SetActive(false);

        if (m_trackEditorPrefab == null)
        {
            Debug.LogError("Invalid member in scene director.");
            return;
        }

        // The editor is created once and afterwards only re-enabled. Its OnExit runs CloseEditor
        // and then ShowMainMenu, in subscription order.
        if (m_trackEditorInstance == null)
        {
            m_trackEditorInstance = Instantiate(m_trackEditorPrefab);
            m_trackEditorInstance.TrackManager = m_trackManager;
            m_trackEditorInstance.SceneDirector = this;
            m_trackEditorInstance.OnExit += new TrackEditor.TrackEditorEvent(CloseEditor);
            m_trackEditorInstance.OnExit += new TrackEditor.TrackEditorEvent(ShowMainMenu);
        }
        else
            m_trackEditorInstance.Enable(true);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void PlayTrack(string trackName, AssetBundle tracksBundle = null, List<int> playerShipDefinitionIndex = null, int lapNumber = 3, int cpuNumber = 0, int difficultyIndex = 0, bool ghostMode = false, bool enableTrackSelectionInPauseMenu = false)
    {
        // Menu path: loads the track by name from the given bundle, then plays it with fromEditor
        // false and environment generation on.
        if (m_trackManager == null || m_raceManagerPrefab == null)
        {
            Debug.LogError("Invalid member in scene director.");
            return;
        }

        SaveFileObject.EResultCode result = m_trackManager.LoadTrack(trackName, tracksBundle);
        // On a load failure no play flow starts, so the loading screen is hidden here instead of
        // in EndPlayTrack.
        if (result == SaveFileObject.EResultCode.Success)
            PlayTrack(m_trackManager.TrackSpline, false, true, playerShipDefinitionIndex, lapNumber, cpuNumber, difficultyIndex, ghostMode, enableTrackSelectionInPauseMenu);
        else
            LoadingScreen.Hide();
    }

    //------------------------------------------------------------------------------------------------------------------
    public void PlayTrack(Bezier trackSpline, bool fromEditor, bool generateEnvironment, List<int> playerShipDefinitionIndex = null, int lapNumber = 3, int cpuNumber = 0, int difficultyIndex = 0,
        bool ghostMode = false, bool enableTrackSelectionInPauseMenu = false)
    {
        // Overwrites the whole stored request, then starts generation and shows the loading
        // screen, which EndPlayTrack hides once the race is built.
        m_playTrackSettings.TrackSpline = trackSpline;
        m_playTrackSettings.FromEditor = fromEditor;
        m_playTrackSettings.PlayerShipDefinitionIndex = playerShipDefinitionIndex;
        m_playTrackSettings.LapNumber = lapNumber;
        m_playTrackSettings.CpuNumber = cpuNumber;
        m_playTrackSettings.DifficultyIndex = difficultyIndex;
        m_playTrackSettings.GhostMode = ghostMode;
        m_playTrackSettings.EnableTrackSelectionInPauseMenu = enableTrackSelectionInPauseMenu;
        m_playTrackSettings.GenerateEnvironment = generateEnvironment;
        StartPlayTrack(m_playTrackSettings);
        LoadingScreen.Show("LOADING", false);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartPlayTrack(SPlayTrackSettings settings)
    {
        // Scene flow: Disable track editor but don't destroy it.
        if (m_trackEditorInstance != null)
        {
            m_trackEditorInstance.Enable(false);
        }

        // Hands the spline to the track manager and starts generation. The state change makes
        // Update begin polling IsGeneratingTrack.
        m_trackManager.TrackSpline = settings.TrackSpline;
        m_trackManager.StartGenerateTrack(settings.FromEditor);
        m_playFlowState = EPlayFlowState.GenerateTrack;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartGenerateEnvironment(bool skipDecoration)
    {
        m_trackManager.StartGenerateEnvironment(skipDecoration);
        m_playFlowState = EPlayFlowState.GenerateEnvironment;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartWaitForEnvironment()
    {
        // Used for editor tracks: waits on environment work instead of starting it. It shares the
        // GenerateEnvironment state, so Update polls the same flag.
        m_trackManager.StartWaitForEnvironment();
        m_playFlowState = EPlayFlowState.GenerateEnvironment;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartWaitForDecoration()
    {
        // Sets the DecorateTrack state, so Update waits on IsDecoratingTrack and ends the flow
        // once it clears.
        m_trackManager.StartWaitForTrackDecoration();
        m_playFlowState = EPlayFlowState.DecorateTrack;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StartDecorateTrack(SPlayTrackSettings settings, int decorationPasses)
    {
        // The second argument is read from the field rather than from settings. Both hold the same
        // request, because this private method is only called from Update with the field.
        m_trackManager.StartDecorateTrack(decorationPasses, !m_playTrackSettings.FromEditor);
        m_playFlowState = EPlayFlowState.DecorateTrack;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void EndPlayTrack(SPlayTrackSettings settings)
    {
        // A null ship list means one player with ship definition 0, so PlayerNumber becomes 1. The
        // list is set on the copy passed in, so m_playTrackSettings keeps null.
        if (settings.PlayerShipDefinitionIndex == null)
        {
            settings.PlayerShipDefinitionIndex = new List<int>();
            settings.PlayerShipDefinitionIndex.Add(0);
        }

        m_raceManagerInstance = Instantiate(m_raceManagerPrefab);
        m_raceManagerInstance.FromEditor = settings.FromEditor;
        m_raceManagerInstance.TrackManager = m_trackManager;
        m_raceManagerInstance.EnableMarketingMode = m_enableMarketingMode;
        m_raceManagerInstance.LapNumber = settings.LapNumber;
        m_raceManagerInstance.PlayerNumber = settings.PlayerShipDefinitionIndex.Count;
        m_raceManagerInstance.PlayerShipDefinitionIndex = settings.PlayerShipDefinitionIndex;
        m_raceManagerInstance.CPUNumber = settings.CpuNumber;
        m_raceManagerInstance.DifficultyIndex = settings.DifficultyIndex;
        m_raceManagerInstance.GhostMode = settings.GhostMode;
        // Delegates run in subscription order. On exit to the main menu, the race is torn down
        // first, then the editor session is closed if the race came from it, then the menu is
        // shown.
        m_raceManagerInstance.OnExitToMainMenu += ExitInGame;

        if (settings.FromEditor)
            m_raceManagerInstance.OnExitToMainMenu += new RaceManager.RaceManagerEvent(CloseEditor);

        m_raceManagerInstance.OnExitToMainMenu += new RaceManager.RaceManagerEvent(ShowMainMenu);

        // Add pause menu callbacks.
        m_raceManagerInstance.EnableTrackSelection = settings.EnableTrackSelectionInPauseMenu;

        if (settings.FromEditor)
        {
            // Unlock boost immediately when playing from the editor.
            m_raceManagerInstance.UnlockBoostLap = 1;
        }

        // Track and pilot selection exits are wired only when requested. Each one destroys the
        // race before showing its menu page.
        if (settings.EnableTrackSelectionInPauseMenu)
        {
            m_raceManagerInstance.OnExitToTrackSelection += ExitInGame;
            m_raceManagerInstance.OnExitToTrackSelection += ShowTrackSelection; // Execution order is important to avoid mouse flicker.

            m_raceManagerInstance.OnExitToPilotSelection += ExitInGame;
            m_raceManagerInstance.OnExitToPilotSelection += ShowPilotSelection;
        }

        // The race gets the shared profile object, which is then reloaded from the save file so it
        // holds what is stored there.
        m_raceManagerInstance.PlayerProfile = m_playerProfileManager.PlayerProfile;
        m_playerProfileManager.LoadPlayerProfile();

        if (settings.FromEditor)
        {
            // Returning to the editor destroys the race and restores the editor preview.
            // StartEditor then re-enables the editor instance that StartPlayTrack had disabled.
            m_raceManagerInstance.OnExitToEditor += BackToEditor;
            m_raceManagerInstance.OnExitToEditor += StartEditor;
        }

        m_mainMenuManager.gameObject.SetActive(false);

        LoadingScreen.Hide();

        // Allow the scene director to change track again once this track is fully ready with its environment props.
        m_playFlowState = EPlayFlowState.Idle;
    }
    
    //------------------------------------------------------------------------------------------------------------------
    private void ExitInGame()
    {
        // First step of every exit to a menu page: removes the race and clears procedural track
        // data before the forced collection.
        Destroy(m_raceManagerInstance.gameObject);
        m_trackManager.ClearProcedural();

        // Scene flow: free procedural mesh memory.
        GC.Collect();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void BackToEditor()
    {
        Destroy(m_raceManagerInstance.gameObject);
        m_trackManager.RevertTrackToEditorPreview();

        // When coming back to editor, clear unused memory.
        GC.Collect();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void CloseEditor()
    {
        if (m_trackEditorInstance != null)
        {
            // Uses the editor's own Destroy method. Nulling the field makes StartEditor
            // instantiate a fresh editor next time.
            m_trackEditorInstance.Destroy();
            m_trackEditorInstance = null;
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void LoadCurrentSplineInEditor()
    {
        // Needs an existing editor instance, and loads the track manager's current spline into it.
        m_trackEditorInstance.LoadTrack(m_trackManager.TrackSpline);
    }

    #endregion

    #region Properties

    //------------------------------------------------------------------------------------------------------------------
    private struct SPlayTrackSettings
    {
        /// <summary>
        /// Setting GenerateEnvironment to false makes Update go from track generation straight to
        /// EndPlayTrack.
        /// </summary>
        public Bezier TrackSpline { get; set; }
        public bool FromEditor { get; set; }
        public List<int> PlayerShipDefinitionIndex { get; set; }
        public int LapNumber { get; set; }
        public int CpuNumber { get; set; }
        public int DifficultyIndex { get; set; }
        public bool GhostMode { get; set; }
        public bool EnableTrackSelectionInPauseMenu { get; set; }
        public bool GenerateEnvironment { get; set; }
    }

    #endregion
}
