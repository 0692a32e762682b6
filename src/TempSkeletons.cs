// TEMPORARY: replaced by the real classes of issues 8 and 9.
using System.Collections.Generic;
using UnityEngine;

public class RaceManager : MonoBehaviour
{
    public delegate void RaceManagerEvent();

    public event RaceManagerEvent OnExitToMainMenu;
    public event RaceManagerEvent OnExitToTrackSelection;
    public event RaceManagerEvent OnExitToPilotSelection;
    public event RaceManagerEvent OnExitToEditor;

    public bool FromEditor { get; set; }
    public TrackManager TrackManager { get; set; }
    public bool EnableMarketingMode { get; set; }
    public int LapNumber { get; set; }
    public int PlayerNumber { get; set; }
    public List<int> PlayerShipDefinitionIndex { get; set; }
    public int CPUNumber { get; set; }
    public int DifficultyIndex { get; set; }
    public bool GhostMode { get; set; }
    public bool EnableTrackSelection { get; set; }
    public int UnlockBoostLap { get; set; }
    public PlayerProfile PlayerProfile { get; set; }
}

public class MainMenuManager : MonoBehaviour
{
    public delegate void StartEditorAction();
    public delegate void PlayTrackAction(string trackName, AssetBundle tracksBundle = null, List<int> playerShipDefinitionIndex = null, int lapNumber = 3, int cpuNumber = 0, int difficultyIndex = 0, bool ghostMode = false, bool enableTrackSelectionInPauseMenu = false);

    public StartEditorAction OnStartEditor { get; set; }
    public PlayTrackAction OnPlayTrack { get; set; }
    public AssetBundle DefaultTracksBundle { get; set; }
    public TrackManager TrackManager { get; set; }
    public bool EnableEditor { get; set; }

    public void DisplayStartPage() { throw new System.NotImplementedException(); }
    public void DisplayTrackSelectionPage() { throw new System.NotImplementedException(); }
    public void DisplayPilotSelectionPage() { throw new System.NotImplementedException(); }
}
