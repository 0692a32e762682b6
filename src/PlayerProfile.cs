/*
 * Keeps per-track race records and per-slot camera choices for the player, and moves them to and
 * from a serializable save object. BuildSaveData hands the live camera array and record dictionary
 * to the save object. SetFromSaveData takes them back, or resets to defaults when it gets null.
 * SubmitRaceRecords merges a finished race into the stored record of its track and reports which
 * values improved. Instantiate creates the component on a new GameObject with default camera
 * indices and an optional flush callback, and Flush only raises that callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile : SaveDataContainer<PlayerProfile.PlayerProfileSaveData>
{
    /// <summary>
    /// Best times and top speed for one track. A default value has all three at zero, and
    /// SubmitRaceRecords treats a MaxSpeed of zero or less as meaning the track has no record yet.
    /// </summary>
    [Serializable]
    public struct SRaceRecords
    {
        #region Constructors

        //--------------------------------------------------------------------------------------------------------------
        public SRaceRecords(float bestLapTime, float bestRaceTime, int maxSpeed)
        {
            BestLapTime = bestLapTime;
            BestRaceTime = bestRaceTime;
            MaxSpeed = maxSpeed;
        }

        #endregion

        #region Properties

        //--------------------------------------------------------------------------------------------------------------
        public float BestLapTime { get; set; }
        public float BestRaceTime { get; set; }
        public int MaxSpeed { get; set; }

        #endregion
    }

    /// <summary>
    /// Plain data written to and read from the save file. The dictionary maps a track name to its
    /// records, and CameraIndex holds one camera choice per slot.
    /// </summary>
    [Serializable]
    public class PlayerProfileSaveData : SaveableObject
    {
        #region Fields

        public Dictionary<string, SRaceRecords> RaceRecords = new Dictionary<string, SRaceRecords>();

        #endregion

        #region Methods

        //--------------------------------------------------------------------------------------------------------------
        public override int GetCurrentVersionNumber()
        {
            return 0;
        }

        #endregion

        #region Properties

        public int[] CameraIndex { get; set; }

        #endregion
    }

    public delegate void PlayerProfileEvent();

    // Fields
    private Dictionary<string, SRaceRecords> m_savedRaceRecords = new Dictionary<string, SRaceRecords>();
    /// <summary>
    /// Scratch record that SubmitRaceRecords fills and returns. Because it is a struct, it is a
    /// value copy, so changing it does not touch the dictionary until it is written back.
    /// </summary>
    private SRaceRecords m_unsavedRaceRecords = new SRaceRecords();
    /// <summary>
    /// Raised by Flush. Because the event is private, only this class can subscribe to it, and that
    /// happens in Instantiate.
    /// </summary>
    private event PlayerProfileEvent OnFlush;
    /// <summary>
    /// One camera index per slot, four by default. The null case of SetFromSaveData recreates it
    /// with the same length.
    /// </summary>
    private int[] m_cameraIndex = new int[4];

    #region Methods

    //------------------------------------------------------------------------------------------------------------------
    public override int GetFileCompatibilityVersion()
    {
        return 0;
    }

    //------------------------------------------------------------------------------------------------------------------
    public override void BuildSaveData(ref PlayerProfileSaveData saveData)
    {
        // The save object gets references to the live array and dictionary, not copies, so later
        // changes to the profile also show in it.
        saveData.CameraIndex = m_cameraIndex;
        saveData.RaceRecords = m_savedRaceRecords;
    }

    //------------------------------------------------------------------------------------------------------------------
    public override void SetFromSaveData(PlayerProfileSaveData saveData)
    {
        // Null save data resets everything to defaults: four camera slots at index 0, no track
        // records and an empty scratch record. Non-null data replaces the array and dictionary
        // with the loaded ones and also clears the scratch record.
        if (saveData != null)
        {
            m_cameraIndex = saveData.CameraIndex;
            m_savedRaceRecords = saveData.RaceRecords;
            m_unsavedRaceRecords = new SRaceRecords();
        }
        else
        {
            m_cameraIndex = new int[4];
            m_savedRaceRecords = new Dictionary<string, SRaceRecords>();
            m_unsavedRaceRecords = new SRaceRecords();
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    public void Flush()
    {
        // With no subscriber the call only logs a warning, since invoking a null event would
        // throw.
        if (OnFlush == null)
        {
            Debug.LogWarning("Warning: Player profile flush callback is not set.");
            return;
        }
        OnFlush();
    }

    //------------------------------------------------------------------------------------------------------------------
    public SRaceRecords SubmitRaceRecords(string raceName, float bestLapTime, float bestRaceTime, int maxSpeed, ref bool newBestLap, ref bool newBestRace, ref bool newMaxSpeed)
    {
        // Every flag starts true, so on a track with no record all three submitted values count as
        // new bests.
        newBestLap = true;
        newBestRace = true;
        newMaxSpeed = true;

        // With a known track, start from its stored record, and with a new track from none;
        // without a name, the scratch record keeps what the last call left in it.
        if (raceName != null)
            m_unsavedRaceRecords = m_savedRaceRecords.ContainsKey(raceName) ? m_savedRaceRecords[raceName] : new SRaceRecords();

        // A stored MaxSpeed above zero marks a real record. A record saved with MaxSpeed 0 counts
        // as none, so the next submission overwrites all three fields. Example: stored lap 60 and
        // submitted 58 gives newBestLap true and a lap of 58. Submitting 62 gives false and keeps
        // 60, and an equal time also gives false.
        if (m_unsavedRaceRecords.MaxSpeed > 0)
        {
            newBestLap = bestLapTime < m_unsavedRaceRecords.BestLapTime;
            m_unsavedRaceRecords.BestLapTime = Mathf.Min(m_unsavedRaceRecords.BestLapTime, bestLapTime);

            newBestRace = bestRaceTime < m_unsavedRaceRecords.BestRaceTime;
            m_unsavedRaceRecords.BestRaceTime = Mathf.Min(m_unsavedRaceRecords.BestRaceTime, bestRaceTime);

            newMaxSpeed = maxSpeed > m_unsavedRaceRecords.MaxSpeed;
            m_unsavedRaceRecords.MaxSpeed = Mathf.Max(m_unsavedRaceRecords.MaxSpeed, maxSpeed);
        }
        else
        {
            m_unsavedRaceRecords.BestLapTime = bestLapTime;
            m_unsavedRaceRecords.BestRaceTime = bestRaceTime;
            m_unsavedRaceRecords.MaxSpeed = maxSpeed;
        }
        // Writes the merged value back, since the struct was copied out of the dictionary. With a
        // null name nothing is stored.
        if (raceName != null)
            m_savedRaceRecords[raceName] = m_unsavedRaceRecords;

        // Returns a copy, so the caller cannot change the stored record through it.
        return m_unsavedRaceRecords;
    }

    #endregion

    #region Properties

    //------------------------------------------------------------------------------------------------------------------
    public int[] CameraIndex
    {
        get { return m_cameraIndex; }
        set { m_cameraIndex = value; }
    }

    //------------------------------------------------------------------------------------------------------------------
    public static PlayerProfile Instantiate(PlayerProfileEvent onFlushCallback, int defaultCameraIndex = 0)
    {
        GameObject go = new GameObject();
        go.name = "PlayerProfile";
        go.AddComponent<PlayerProfile>();
        PlayerProfile playerProfile = go.GetComponent<PlayerProfile>();
        for (int i = 0; i < playerProfile.CameraIndex.Length; ++i) // Reset to default the camera index for all the joysticks to avoid black screen.
            playerProfile.CameraIndex[i] = defaultCameraIndex;
        // A null callback leaves OnFlush empty, so Flush will then only log its warning.
        if (onFlushCallback != null)
            playerProfile.OnFlush += onFlushCallback;
        return playerProfile;
    }

    #endregion
}
