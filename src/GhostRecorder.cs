/*
 * Records the ship's position, body rotation and pivot rotation into GhostData at a set rate
 * during physics steps. On stop it thins out runs of nearly identical snapshots and saves the
 * result to a file named after the track. TrackName and Ship must be set before Start runs.
 * StartRecording clears the previous recording, stores the ship index and takes a snapshot at time
 * 0.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(GhostData))]
public class GhostRecorder : MonoBehaviour
{
    [SerializeField, Range(1, 100)] int m_snapshotsPerSec = 20;
    /// <summary>
    /// Distance in world units below which two snapshots count as close in position. The rotation
    /// threshold below is in degrees, as Quaternion.Angle returns.
    /// </summary>
    [SerializeField, Range(0f, 1f)] float m_moveDeltaMin = 0.01f;
    [SerializeField, Range(0f, 1f)] float m_rotationDeltaMin = 0.01f;

    int m_tickCounter = 0;
    float m_timer = 0;
    bool m_isRecording = false;
    GhostData m_ghostData;
    SaveFileObject m_ghostSaveFile = new SaveFileObject("Ghosts", "sav", string.Empty);

    public string TrackName { private get; set; }
    public ShipBehavior Ship { private get; set; }
    public int ShipDefinitionIndex { private get; set; }

    //------------------------------------------------
    void Start()
    {
        if (string.IsNullOrEmpty(TrackName) || Ship == null)
        {
            Debug.LogError("Invalid member in Ghost Recorder.");
            return;
        }

        m_ghostData = GetComponent<GhostData>();
    }

    void Update()
    {
        // Debug keyboard inputs
        if (Input.GetKeyDown(KeyCode.F5))
        {
            if (m_isRecording == true)
                StopRecording();
            else
                StartRecording();
        }
    }

    void FixedUpdate()
    {
        if (m_isRecording == true)
        {
            // With 20 snapshots per second and a fixed step of 0.02 s, the interval is 0.05 s. Two
            // steps give 0.04 and three give 0.06, so a snapshot is taken every third step, about
            // 16.7 per second.
            if(m_tickCounter * Time.fixedDeltaTime >= (1f / m_snapshotsPerSec))
            {
                m_tickCounter = 0;
                // The timestamp is the time before this step's increment, so the first snapshot
                // after the one at 0 gets 0.04 in the example above, not 0.06.
                TakeSnapshot(m_timer);
            }

            ++m_tickCounter;
            m_timer += Time.fixedDeltaTime;
        }
    }

    void TakeSnapshot(float time)
    {
        m_ghostData.RecorderSnapshots.Add(new GhostData.SGhostSnapshot(time, Ship.transform.position, Ship.transform.rotation.eulerAngles, Ship.Pivot.rotation.eulerAngles));
    }

    public void StartRecording()
    {
        m_isRecording = true;
        Debug.Log("Ghost Recorder: START");
        m_tickCounter = 0;
        m_timer = 0;
        if (m_ghostData.RecorderSnapshots.Count > 0)
        {
            m_ghostData.RecorderSnapshots.Clear();
        }
        m_ghostData.ShipDefinitionIndex = ShipDefinitionIndex;
        TakeSnapshot(0);
    }

    public void StopRecording()
    {
        m_isRecording = false;
        Debug.Log("Ghost Recorder: STOP");

        // Post recording processing: Remove snaphots that have very close properties similar to adjacent snapshots
        if (m_ghostData.RecorderSnapshots.Count > 1)
        {
            // Entries are collected first and removed after the scan, so the indices stay valid
            // while scanning. Snapshot times differ, so removing by value finds the intended
            // entry.
            List<GhostData.SGhostSnapshot> toRemove = new List<GhostData.SGhostSnapshot>();
            for (int i = 0; i < m_ghostData.RecorderSnapshots.Count - 1; i++)
            {
                int adjacentsCounter = 0;
                // Each later snapshot is compared with anchor i, not with its neighbour. The scan
                // counts how many stay within all three thresholds of the anchor.
                for (int j = 1; j < m_ghostData.RecorderSnapshots.Count - i; j++)
                {
                    if (Vector3.Distance(m_ghostData.RecorderSnapshots[i].position, m_ghostData.RecorderSnapshots[i + j].position) < m_moveDeltaMin &&
                    Quaternion.Angle(Quaternion.Euler(m_ghostData.RecorderSnapshots[i].eulerAngles), Quaternion.Euler(m_ghostData.RecorderSnapshots[i + j].eulerAngles)) < m_rotationDeltaMin &&
                    Quaternion.Angle(Quaternion.Euler(m_ghostData.RecorderSnapshots[i].pivotEulerAngles), Quaternion.Euler(m_ghostData.RecorderSnapshots[i + j].pivotEulerAngles)) < m_rotationDeltaMin)
                    {
                        ++adjacentsCounter;
                        if (i + j == m_ghostData.RecorderSnapshots.Count - 1)
                        {
                            // The close run reaches the end of the list: all of it is dropped
                            // except the last one. For example, with anchor 5 and snapshots 6 to 9
                            // close, 6, 7 and 8 are removed, keeping 5 and 9.
                            for (int j2 = 1; j2 < adjacentsCounter; j2++)
                            {
                                toRemove.Add(m_ghostData.RecorderSnapshots[i + j - j2]);
                            }
                        }
                    }
                    else
                    {
                        // A differing snapshot ends the run: the inner part of the run is dropped,
                        // keeping the anchor and the last close one. For example, with anchor 0,
                        // snapshots 1 to 3 close and 4 different, 1 and 2 are removed, keeping 0
                        // and 3.
                        for (int j2 = 1; j2 < adjacentsCounter; j2++)
                        {
                            toRemove.Add(m_ghostData.RecorderSnapshots[i + j - j2 - 1]);
                        }
                        // After the loop's increment, the differing snapshot becomes the next
                        // anchor.
                        i = i + j - 1;
                        break;
                    }
                }
            }
            for (int j = 0; j < toRemove.Count; j++)
            {
                m_ghostData.RecorderSnapshots.Remove(toRemove[j]);
            }
        }

        // Every stop saves, even when thinning removed nothing.
        SaveGhost();
    }

    public void SaveGhost()
    {
        m_ghostSaveFile.RegisterSerializable(m_ghostData);
        var errorCode = m_ghostSaveFile.Save(TrackName);
        m_ghostSaveFile.ClearSerializables();

        if (errorCode == SaveFileObject.EResultCode.Success)
        {
            Debug.Log("Ghost saved.");
        }
        else
        {
            HandleError(errorCode);
        }
    }

    void HandleError(SaveFileObject.EResultCode errorCode)
    {
        string message = "An unknown error occurred while saving. The ghost data could not be saved or may have been corrupted.";
        // Status codes not listed in the switch keep the generic message above.
        string fullFilePath = m_ghostSaveFile.SaveFolderFullPath + TrackName + "." + m_ghostSaveFile.SaveFileExtension;
        switch (errorCode)
        {
            case SaveFileObject.EResultCode.Error_InvalidPath:
            case SaveFileObject.EResultCode.Error_FileNotFound:
                message = string.Format("The file path could not be found: {0}", fullFilePath);
                break;
            case SaveFileObject.EResultCode.Error_UnauthorizedAccess:
                message = string.Format("Could not save due to unauthorized access to the path {0}", fullFilePath);
                break;
        }
        Debug.Log(message);
    }
}
