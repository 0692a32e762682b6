using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the main menu's pages, one shown at a time: start, pilot selection, race settings and track
/// selection. It keeps the ships and race settings chosen, so that the race can come back to the
/// track or pilot selection alone, and hands the track picked to the scene director.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    #region Fields

    public delegate void PlayTrackAction(string trackName, AssetBundle tracksBundle, List<int> playerShipDefinitionIndex, int lapNumber, int cpuNumber, int difficultyIndex, bool ghostMode, bool enableTrackSelectionInPauseMenu);

    [SerializeField] private MenuStart m_startPage;
    [SerializeField] private MenuPilotSelection m_pilotSelectionPage;
    [SerializeField] private MenuRaceCustomization m_raceSettingsPage;
    [SerializeField] private MenuTrackSelection m_trackSelectionPage;
    [SerializeField] private int m_playerNumberMax = 4;

    private List<int> m_playerShipDefinitionIndex;
    private int m_lapNumber;
    private int m_cpuNumber;
    private int m_difficultyIndex;

    #endregion

    #region Methods

    //------------------------------------------------------------------------------------------------------------------
    private void Awake()
    {
        m_pilotSelectionPage.OnComplete = OnPilotSelectionComplete;
        m_pilotSelectionPage.OnCancel = DisplayStartPage;
        m_raceSettingsPage.OnComplete = OnRaceSettingsComplete;
        m_trackSelectionPage.OnComplete = OnTrackSelectionComplete;
    }

    //------------------------------------------------------------------------------------------------------------------
    public void DisplayStartPage()
    {
        DisplayPage(m_startPage.gameObject);
    }

    //------------------------------------------------------------------------------------------------------------------
    public void DisplayPilotSelectionPage()
    {
        // The page hides the panels beyond the limit when it is enabled.
        m_pilotSelectionPage.PlayerNumberMax = m_playerNumberMax;
        DisplayPage(m_pilotSelectionPage.gameObject);
    }

    //------------------------------------------------------------------------------------------------------------------
    public void DisplayRaceSettingsPage()
    {
        DisplayPage(m_raceSettingsPage.gameObject);
    }

    //------------------------------------------------------------------------------------------------------------------
    public void DisplayTrackSelectionPage()
    {
        // The page lists the tracks when it is enabled, so both are given first.
        m_trackSelectionPage.TrackManager = TrackManager;
        m_trackSelectionPage.DefaultTracksBundle = DefaultTracksBundle;
        DisplayPage(m_trackSelectionPage.gameObject);
    }

    //------------------------------------------------------------------------------------------------------------------
    public void StartEditor()
    {
        if (OnStartEditor != null)
        {
            OnStartEditor();
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void DisplayPage(GameObject page)
    {
        // The page left is disabled before the next one is enabled, so it lets go of its inputs first.
        foreach (Component other in new Component[] { m_startPage, m_pilotSelectionPage, m_raceSettingsPage, m_trackSelectionPage })
        {
            if (other.gameObject != page)
            {
                other.gameObject.SetActive(false);
            }
        }
        page.SetActive(true);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnPilotSelectionComplete(int[] playerShipDefinitionIndex)
    {
        m_playerShipDefinitionIndex = new List<int>(playerShipDefinitionIndex);
        DisplayRaceSettingsPage();
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnRaceSettingsComplete(int laps, int cpuNumber, int difficultyIndex, bool randomTrack)
    {
        m_lapNumber = laps;
        m_cpuNumber = cpuNumber;
        m_difficultyIndex = difficultyIndex;

        if (!randomTrack)
        {
            DisplayTrackSelectionPage();
            return;
        }

        // Any of the tracks the track selection lists: the bundled ones, then the user's.
        string[] bundledTracks = TrackManager.ListTrackNames(DefaultTracksBundle);
        string[] userTracks = TrackManager.ListTrackNames(null);
        if (bundledTracks.Length + userTracks.Length == 0)
        {
            Debug.LogError("No track to pick at random.");
            return;
        }

        int index = UnityEngine.Random.Range(0, bundledTracks.Length + userTracks.Length);
        if (index < bundledTracks.Length)
        {
            PlayTrack(bundledTracks[index], DefaultTracksBundle);
        }
        else
        {
            PlayTrack(userTracks[index - bundledTracks.Length], null);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnTrackSelectionComplete(string trackName, AssetBundle tracksBundle)
    {
        PlayTrack(trackName, tracksBundle);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void PlayTrack(string trackName, AssetBundle tracksBundle)
    {
        // The scene director hides the loading screen once the race is ready, or if the track fails to
        // load. The race can come back to the track or pilot selection, since the choices are kept. A
        // single player races with the ghost.
        LoadingScreen.Show("LOADING", false);
        if (OnPlayTrack != null)
        {
            OnPlayTrack(trackName, tracksBundle, m_playerShipDefinitionIndex, m_lapNumber, m_cpuNumber, m_difficultyIndex, m_playerShipDefinitionIndex.Count == 1, true);
        }
    }

    #endregion

    #region Properties

    public Action OnStartEditor { private get; set; }
    public PlayTrackAction OnPlayTrack { private get; set; }

    public AssetBundle DefaultTracksBundle { private get; set; }
    public TrackManager TrackManager { private get; set; }

    /// <summary>
    /// Shows or hides the start page's create button.
    /// </summary>
    public bool EnableEditor
    {
        set { m_startPage.EnableEditor = value; }
    }

    #endregion
}
