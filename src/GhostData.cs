/*
 * Holds one ghost run as a list of timed pose snapshots plus a ship definition index, and maps it
 * to and from a serializable GhostSaveData through the SaveDataContainer overrides. It keeps two
 * lists: the recorder fills RecorderSnapshots, and the player reads PlayerSnapshots. BuildSaveData
 * writes the recorder list out and copies it into the player list. SetFromSaveData replaces the
 * player list with the loaded one.
 */
using System.Collections.Generic;
using UnityEngine;

public class GhostData : SaveDataContainer<GhostData.GhostSaveData>
{
    [System.Serializable]
    public struct SGhostSnapshot
    {
        /// <summary>
        /// Seconds since recording started, taken from the recorder's timer, with the first
        /// snapshot at 0.
        /// </summary>
        public float time;
        public Vector3 position;
        public Vector3 eulerAngles;

        /// <summary>
        /// Rotation of the ship's pivot, stored separately from the body rotation in eulerAngles.
        /// </summary>
        public Vector3 pivotEulerAngles;

        public SGhostSnapshot(float time, Vector3 position, Vector3 eulerAngles, Vector3 pivotEulerAngles)
        {
            this.time = time;
            this.position = position;
            this.eulerAngles = eulerAngles;
            this.pivotEulerAngles = pivotEulerAngles;
        }
    }

    [System.Serializable]
    public class GhostSaveData : SaveableObject
    {
        public int ShipDefinitionIndex;
        public List<SGhostSnapshot> Snapshots = new List<SGhostSnapshot>();
        public override int GetCurrentVersionNumber()
        {
            return 0;
        }
    }

    //--------------------------------------------
    // Members

    int m_shipDefinitionIndex;

    List<SGhostSnapshot> m_saveSnapshots = new List<SGhostSnapshot>();
    List<SGhostSnapshot> m_tempSnapshots = new List<SGhostSnapshot>();

    public List<SGhostSnapshot> RecorderSnapshots { get { return m_tempSnapshots; } set { m_tempSnapshots = value; } }
    public List<SGhostSnapshot> PlayerSnapshots { get { return m_saveSnapshots; } }
    public int ShipDefinitionIndex { get { return m_shipDefinitionIndex; } set { m_shipDefinitionIndex = value; } }

    //---------------------------------------------
    // SaveDataContainer overrides

    public override int GetFileCompatibilityVersion()
    {
        return 0;
    }

    public override void BuildSaveData(ref GhostSaveData saveData)
    {
        // This assigns the same list instance, not a copy, so later changes to the recorder list
        // also appear in saveData.
        saveData.Snapshots = m_tempSnapshots;
        saveData.ShipDefinitionIndex = m_shipDefinitionIndex;
        // A separate copy, so clearing the recorder list when a new recording starts leaves
        // playback data intact.
        m_saveSnapshots = new List<SGhostSnapshot>(m_tempSnapshots);
    }

    public override void SetFromSaveData(GhostSaveData saveData)
    {
        if (saveData != null)
        {
            m_saveSnapshots = saveData.Snapshots;
            m_shipDefinitionIndex = saveData.ShipDefinitionIndex;
        }
        else
        {
            // With no loaded data, playback gets an empty list and ship index 0.
            m_saveSnapshots.Clear();
            m_shipDefinitionIndex = 0;
        }
    }
}
