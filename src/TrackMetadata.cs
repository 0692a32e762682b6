/*
 * Holds a track's name, length and preview points and normals, and copies them to and from a
 * serializable MetadataSaveData object. TrackManager fills it before saving and registers it as
 * the save file's header, so it can be read without loading the whole track.
 */
using System;
using UnityEngine;

public class TrackMetadata : SaveDataContainer<TrackMetadata.MetadataSaveData> {

    public string TrackName { get; set; }

    public float TrackLength { get; set; }

    public Vector3[] PreviewPoints { get; set; }

    public Vector3[] PreviewNormals { get; set; }

    public override int GetFileCompatibilityVersion() {
        return 2;
    }

    /// <summary>
    /// The arrays are copied by reference, so the save data shares them with this object.
    /// </summary>
    public override void BuildSaveData(ref MetadataSaveData saveData) {
        saveData.m_trackName = TrackName;
        saveData.m_trackLength = TrackLength;
        saveData.m_previewPoints = PreviewPoints;
        saveData.m_previewNormals = PreviewNormals;
    }

    /// <summary>
    /// When the save data is null, the fields fall back to a fixed name, zero length and null
    /// preview arrays; both paths then log the result.
    /// </summary>
    public override void SetFromSaveData(MetadataSaveData saveData) {
        if(saveData != null) {
            TrackName = saveData.m_trackName;
            TrackLength = saveData.m_trackLength;
            PreviewPoints = saveData.m_previewPoints;
            PreviewNormals = saveData.m_previewNormals;
        }
        else {
            TrackName = "Older version";
            TrackLength = 0.0f;
            PreviewPoints = null;
            PreviewNormals = null;
        }

        Debug.Log("Metadata loaded");
        Debug.Log(string.Format("Track name: {0}", TrackName));
        Debug.Log(string.Format("Track length: {0}", TrackLength));
    }

    [Serializable]
    public class MetadataSaveData : SaveableObject {
        public string m_trackName;
        public float m_trackLength;
        public Vector3[] m_previewPoints;
        public Vector3[] m_previewNormals;

        /// <summary>
        /// This version number is separate from the file compatibility version of 2 returned above.
        /// </summary>
        public override int GetCurrentVersionNumber() {
            return 0;
        }
    }
}
