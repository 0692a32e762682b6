/*
 * Creates and owns one spline, track, track decorator, environment manager and metadata object,
 * and exposes them to the rest of the game through one component. Most public methods forward
 * straight to the track or the spline. Long jobs (track generation, decoration, environment,
 * heightmap writing) follow one pattern: a Start method sets an Is flag, and Update clears it on a
 * later frame once the sub-component reports it has finished, so callers poll the flags. Saving
 * and loading register the metadata as a header and the four components as serializables on one
 * shared save file object, run the operation, then remove the registrations. Start must run before
 * anything else, because every instance is null until then.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TrackManager : MonoBehaviour {

    [SerializeField]
    private Bezier m_splinePrefab;

    [SerializeField]
    private Track m_trackPrefab;
    
    [SerializeField]
    private TrackDecorator m_trackDecoratorPrefab;

    [SerializeField]
    private EnvironmentManager m_environmentManagerPrefab;

    [SerializeField]
    private TrackMetadata m_trackMetadataPrefab;
    
    [SerializeField]
    private int m_trackMeshLayer;

    /// <summary>
    /// Shared by every save, load and listing method; registrations last for one call only and are
    /// cleared afterwards, so repeated calls do not stack components.
    /// </summary>
    private SaveFileObject m_saveFile = new SaveFileObject("Tracks", "trk", "bytes");

    private Track m_trackInstance;

    private TrackDecorator m_trackDecoratorInstance;

    private EnvironmentManager m_environmentManagerInstance;

    private Bezier m_trackSpline;

    private TrackMetadata m_metadata;

    public Track Track {
        get { return m_trackInstance; }
    }

    /// <summary>
    /// The setter copies the given spline's points into the owned spline instead of replacing it,
    /// so the caller keeps its own object.
    /// </summary>
    public Bezier TrackSpline {
        get { return m_trackSpline; }
        set {
            if(value.ControlPointCount > 0) {
                // CopyTo takes the field by reference, so the track is handed the field again
                // afterwards and follows whatever object the field holds after the copy.
                value.CopyTo(ref m_trackSpline, -1, -1);
                if(m_trackInstance) {
                    m_trackInstance.TrackSpline = m_trackSpline;
                }
            }
            else {
                // An empty spline clears the owned points instead of copying them, and the track
                // is not reassigned in this branch.
                m_trackSpline.ClearPoints();
            }
        }
    }

    /// <summary>
    /// Each read instantiates a new spline from the prefab and copies the current points into it;
    /// nothing here destroys that object.
    /// </summary>
    public Bezier TrackSplineCopy {
        get {
            Bezier newSpline = Instantiate(m_splinePrefab);
            m_trackSpline.CopyTo(ref newSpline, -1, -1);
            return newSpline;
        }
    }

    public string TrackName { get; private set; }

    /// <summary>
    /// Delegates to the track instance, so it fails before Start has created it.
    /// </summary>
    public float TrackLength {
        get { return m_trackInstance.TrackLength; }
    }

    public TrackMetadata TrackMetadata {
        get { return m_metadata; }
    }

    public bool IsGeneratingTrack { get; private set; }

    public bool IsGeneratingEnvironment { get; private set; }
    
    public bool IsDecoratingTrack { get; private set; }

    public bool IsPreparingHeightmap { get; private set; }

    public EnvironmentManager EnvironmentManager {
        get { return m_environmentManagerInstance; }
    }

    public TrackDecorator TrackDecorator {
        get { return m_trackDecoratorInstance; }
    }

    /// <summary>
    /// If any of the four checked prefabs is missing, Start logs and returns with every instance
    /// still null. The spline is created before the track so that the track can be given it, and
    /// the environment manager gets a back-reference to this manager.
    /// </summary>
    void Start() {
        if(m_trackPrefab == null || m_splinePrefab == null || m_trackDecoratorPrefab == null || m_environmentManagerPrefab == null) {
            Debug.LogError("Invalid member in track manager.");
            return;
        }

        m_trackSpline = Instantiate(m_splinePrefab);
        m_trackSpline.transform.parent = this.transform;

        m_trackInstance = Instantiate(m_trackPrefab);
        m_trackInstance.transform.parent = this.transform;
        m_trackInstance.TrackSpline = m_trackSpline;
        
        m_trackDecoratorInstance = Instantiate(m_trackDecoratorPrefab);
        m_trackDecoratorInstance.transform.parent = this.transform;

        m_environmentManagerInstance = Instantiate(m_environmentManagerPrefab);
        m_environmentManagerInstance.transform.parent = this.transform;
        m_environmentManagerInstance.TrackManager = this;

        m_metadata = Instantiate(m_trackMetadataPrefab);
        m_metadata.transform.parent = this.transform;

        // Null means that no saved file is associated with the current track.
        TrackName = null;

        // Turns off physics collisions between layer 0 (Unity's Default layer) and the configured
        // track mesh layer.
        Physics.IgnoreLayerCollision(0, m_trackMeshLayer);
    }

    /// <summary>
    /// Polls each running job once per frame. Track generation and heightmap preparation both end
    /// when the track reports it is no longer generating, so the two flags clear on the same frame
    /// if both are set.
    /// </summary>
    void Update() {
        if(IsGeneratingTrack && !m_trackInstance.IsGenerating()) {
            IsGeneratingTrack = false;
        }

        if(IsGeneratingEnvironment && !m_environmentManagerInstance.IsGenerating) {
            IsGeneratingEnvironment = false;
        }

        if(IsDecoratingTrack && !m_trackDecoratorInstance.IsDecorating) {
            IsDecoratingTrack = false;
        }

        if(IsPreparingHeightmap && !m_trackInstance.IsGenerating()) {
            IsPreparingHeightmap = false;
        }
    }

    /// <summary>
    /// The editor path finalizes the track built in the editor, while the other path runs a full
    /// generation; either way the sky is enabled and the flag stays set until Update sees the track
    /// finish.
    /// </summary>
    public void StartGenerateTrack(bool fromEditor) {
        if(fromEditor) {
            m_trackInstance.StartFinalizeEditorTrack();
        }
        else {
            m_trackInstance.StartGenerate();
        }
        
        m_environmentManagerInstance.EnableSky();

        IsGeneratingTrack = true;
    }

    public void StartDecorateTrack(int decorationPasses, bool useBatching) {
        // The last argument is always null from this manager.
        m_trackDecoratorInstance.StartDecorate(
            m_trackInstance,
            m_environmentManagerInstance,
            decorationPasses,
            useBatching,
            null);

        IsDecoratingTrack = true;
    }

    public void StartGenerateEnvironment(bool skipDecoration) {
        m_environmentManagerInstance.StartGenerate(skipDecoration);

        IsGeneratingEnvironment = true;
    }

    /// <summary>
    /// The flag is copied from the environment's current state instead of being forced to true, so
    /// the wait ends at once if no terrain work is running.
    /// </summary>
    public void StartWaitForEnvironment() {
        m_environmentManagerInstance.StartWaitForTerrain();
        IsGeneratingEnvironment = m_environmentManagerInstance.IsGenerating;
    }

    /// <summary>
    /// Starts no work; it only syncs the flag with the decorator so that Update can clear it when
    /// decoration ends.
    /// </summary>
    public void StartWaitForTrackDecoration() {
        IsDecoratingTrack = m_trackDecoratorInstance.IsDecorating;
    }

    /// <summary>
    /// Unlike ClearProcedural, this keeps the decorator's contents and only hides the ornaments,
    /// and it keeps TrackName.
    /// </summary>
    public void RevertTrackToEditorPreview() {
        m_trackInstance.RevertToEditorPreview();
        m_trackDecoratorInstance.ShowOrnaments(false);
        m_environmentManagerInstance.ClearProcedural(false, false);
    }

    public void ForceEditorPreviews_Sync() {
        m_trackInstance.ForceEditorPreviews_Sync();
    }

    public void ForceEditorPreviews_Async() {
        m_trackInstance.ForceEditorPreviews_Async();
    }

    public void RegenerateAllPreviews() {
        m_trackInstance.RegenerateAllPreviews();
    }

    /// <summary>
    /// Resets TrackName to null, so after clearing, the manager no longer reports a loaded or saved
    /// track.
    /// </summary>
    public void ClearProcedural() {
        m_trackInstance.ClearProcedural();
        m_trackDecoratorInstance.Clear();
        m_environmentManagerInstance.ClearProcedural(true, true);
        TrackName = null;
    }

    public void SetSectionMaterial(int sectionIndex, Material material) {
        m_trackInstance.SetSectionMaterial(sectionIndex, material);
    }

    public void SetSectionVisible(int sectionIndex, bool visible) {
        m_trackInstance.SetSectionVisible(sectionIndex, visible);
    }

    public void GenerateSectionEditorPreview(int section, Material material, bool prioritize) {
        m_trackInstance.RequestSectionEditorPreview(section, material, prioritize);
    }

    public void ClearEditorPreviewRequests() {
        m_trackInstance.ClearEditorPreviewRequests();
    }

    public void RefreshSpline(Bezier spline, bool regen) {
        // The given spline is handed to the track directly, not copied into the owned spline, so
        // afterwards the track may use a different object than TrackSpline returns.
        m_trackInstance.TrackSpline = spline;
        m_trackInstance.RefreshSections(regen);
    }

    public void RemoveTrackSection(int sectionIndex) {
        m_trackInstance.RemoveSection(sectionIndex, true);
    }

    public void InsertTrackSection(int sectionIndex, Material material) {
        m_trackInstance.InsertSection(sectionIndex);
    }

    public void SetPreviousSection(int sectionIndex, int prevSectionIndex) {
        m_trackInstance.SetPreviousSection(sectionIndex, prevSectionIndex);
    }

    public void SetNextSection(int sectionIndex, int nextSectionIndex) {
        m_trackInstance.SetNextSection(sectionIndex, nextSectionIndex);
    }

    /// <summary>
    /// The preview arrays are assigned as references to the spline's arrays.
    /// </summary>
    public void BuildMetadata(string trackName, float trackLength) {
        m_metadata.TrackName = trackName;
        m_metadata.TrackLength = trackLength;
        m_metadata.PreviewPoints = m_trackSpline.ControlPoints;
        m_metadata.PreviewNormals = m_trackSpline.Normals;
    }

    public SaveFileObject.EResultCode SaveTrack(string fileName, float trackLength) {
        // The version is set on every save. LoadTrack does not set it.
        m_saveFile.Version = 4;

        // The file name is stored as the track name in the header.
        BuildMetadata(fileName, trackLength);
        m_saveFile.RegisterHeader(m_metadata);

        // LoadTrack registers the same four components in the same order.
        m_saveFile.RegisterSerializable(m_trackSpline);
        m_saveFile.RegisterSerializable(m_trackInstance);
        m_saveFile.RegisterSerializable(m_environmentManagerInstance);
        m_saveFile.RegisterSerializable(m_trackDecoratorInstance);

        SaveFileObject.EResultCode result = m_saveFile.Save(fileName);

        // Registrations are cleared whatever the result, so a failed save leaves no components
        // attached.
        m_saveFile.ClearSerializables();
        m_saveFile.ClearHeader();

        // Set even when the save reports a failure code.
        TrackName = fileName;

        return result;
    }

    /// <summary>
    /// Reads from the asset bundle when one is given and from the save folder otherwise; in both
    /// cases the loaded data overwrites the existing spline, track, environment, decorator and
    /// metadata.
    /// </summary>
    public SaveFileObject.EResultCode LoadTrack(string fileName, AssetBundle srcBundle = null) {
        m_saveFile.RegisterHeader(m_metadata);
        
        m_saveFile.RegisterSerializable(m_trackSpline);
        m_saveFile.RegisterSerializable(m_trackInstance);
        m_saveFile.RegisterSerializable(m_environmentManagerInstance);
        m_saveFile.RegisterSerializable(m_trackDecoratorInstance);

        SaveFileObject.EResultCode result;
        if(srcBundle != null) {
            result = m_saveFile.LoadBundled(fileName, srcBundle);
        }
        else {
            result = m_saveFile.Load(fileName);
        }

        m_saveFile.ClearSerializables();
        m_saveFile.ClearHeader();

        // Taken from the loaded header whatever the result code.
        TrackName = m_metadata.TrackName;

        return result;
    }

    /// <summary>
    /// Reads only the header into the shared metadata object, so previewing a file replaces the
    /// current metadata and TrackName as well.
    /// </summary>
    public SaveFileObject.EResultCode LoadTrackMetadata(string fileName, AssetBundle srcBundle = null) {
        m_saveFile.RegisterHeader(m_metadata);

        SaveFileObject.EResultCode result;
        if(srcBundle != null) {
			result = m_saveFile.LoadBundledHeader(fileName, srcBundle);
        }
        else {
            result = m_saveFile.LoadHeader(fileName);
        }

        m_saveFile.ClearHeader();

        TrackName = m_metadata.TrackName;

        return result;
    }

    public bool TrackFileExists(string fileName) {
        return m_saveFile.FileExists(fileName);
    }

    public string[] ListTrackFiles() {
        return m_saveFile.ListSaveFiles();
    }

    public string GetTrackFilePath(string trackName) {
        // Plain concatenation, so SaveFolderFullPath must already end with a separator: a folder
        // "Saves/" and a name "Oval" give "Saves/Oval." followed by the extension.
        return m_saveFile.SaveFolderFullPath + trackName + "." + m_saveFile.SaveFileExtension;
    }

	/// <summary>
	/// A null bundle yields an empty array. Otherwise the full asset names are kept whose
	/// extension, including its dot, exactly matches the bundled extension; the string comparison
	/// is case-sensitive.
	/// </summary>
	public string[] ListTrackFiles(AssetBundle assetBundle) {
		if(assetBundle == null) {
			return new string[0];
		}

		string[] assets = assetBundle.GetAllAssetNames();
		return assets.Where(assetName => Path.GetExtension(assetName) == "." + m_saveFile.BundledFileExtension).ToArray();
	}

    /// <summary>
    /// Strips folders and extensions from either listing: "assets/tracks/oval.ext" becomes "oval".
    /// </summary>
    public string[] ListTrackNames(AssetBundle assetBundle = null) {
        string[] trackFiles = null;
        string[] trackNames = new string[0];
        if(assetBundle != null) {
            trackFiles = ListTrackFiles(assetBundle);
        }
        else {
            trackFiles = ListTrackFiles();
        }

        trackNames = trackFiles.Select(Path.GetFileNameWithoutExtension).ToArray();
        return trackNames;
    }

    /// <summary>
    /// These take the spline parameter t; GetDistance instead asks the track for the distance along
    /// it at that t.
    /// </summary>
    public Vector3 GetPosition(float t) {
        return m_trackSpline.GetPoint(t);
    }

    public Vector3 GetDirection(float t) {
        return m_trackSpline.GetDirection(t);
    }

    public Vector3 GetNormal(float t) {
        return m_trackSpline.GetNormal(t);
    }

    public float GetDistance(float t) {
        return m_trackInstance.GetDistanceAtTime(t);
    }

    /// <summary>
    /// The closest spline time to the object is found with the cached search, then the incoming
    /// point is passed with it to the track. The same ref point is then overwritten with the
    /// projection, so it serves as both input and output.
    /// </summary>
    public void FindTrackData(GameObject gameObject, ref Vector3 point, ref Vector3 direction, ref Vector3 normal) {
        float t = m_trackSpline.FindClosestTime_Cache(gameObject, 0, -1f);

        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        m_trackInstance.GetProceduralData(t, point, ref trackData);

        point = trackData.TrackProjection;
        direction = trackData.TrackDirection;
        normal = trackData.TrackNormal;
    }

    /// <summary>
    /// Looks up by distance along the track and by transversal ratio instead of spline time, and
    /// also reports which section the result falls in.
    /// </summary>
    public void FindTrackData(float trackDistance, float transversalRatio, ref Vector3 point, ref Vector3 direction, ref Vector3 normal, ref int sectionIndex) {
        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        m_trackInstance.GetProceduralData(trackDistance, transversalRatio, ref trackData);

        point = trackData.TrackProjection;
        direction = trackData.TrackDirection;
        normal = trackData.TrackNormal;
        sectionIndex = trackData.SectionIndex;
    }

    /// <summary>
    /// Uses the track's centre data at spline time t; the overload below writes into the caller's
    /// struct directly instead of splitting it into vectors.
    /// </summary>
    public void FindTrackDataAtTime(float t, ref Vector3 point, ref Vector3 direction, ref Vector3 normal) {
        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        m_trackInstance.GetProceduralCenterData_Time(t, ref trackData);

        point = trackData.TrackProjection;
        direction = trackData.TrackDirection;
        normal = trackData.TrackNormal;
    }
    public void FindTrackDataAtTime(float t, ref TrackProceduralData.TrackData trackData) {
        m_trackInstance.GetProceduralCenterData_Time(t, ref trackData);
    }

    /// <summary>
    /// The same as FindTrackDataAtTime, but keyed by distance along the track.
    /// </summary>
    public void FindTrackDataAtDistance(float distance, ref Vector3 point, ref Vector3 direction, ref Vector3 normal) {
        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        m_trackInstance.GetProceduralCenterData_Distance(distance, ref trackData);

        point = trackData.TrackProjection;
        direction = trackData.TrackDirection;
        normal = trackData.TrackNormal;
    }
    public void FindTrackDataAtDistance(float distance, ref TrackProceduralData.TrackData trackData) {
        m_trackInstance.GetProceduralCenterData_Distance(distance, ref trackData);
    }

    public float FindClosestTimeOnSpline(GameObject gameObject, ref int startSection, int direction) {
        // startSection is passed by reference, so any update the spline makes to it reaches the
        // caller.
        return m_trackSpline.FindClosestTime(gameObject.transform.position, ref startSection, direction, 22f);
    }

    /// <summary>
    /// The flag clears when the track stops generating, as polled in Update.
    /// </summary>
    public void StartWriteTrackToHeightmap(Heightmap heightmap) {
        m_trackInstance.StartWriteToHeightmap(heightmap);

        IsPreparingHeightmap = true;
    }

    /// <summary>
    /// These modifier and section save-data methods forward unchanged to the track instance.
    /// </summary>
    public void GetSectionSaveData(out Track.SectionSaveData[] sectionData) {
        m_trackInstance.GetSectionSaveData(out sectionData);
    }

    public void ClearModifierSaveData() {
        m_trackInstance.ClearModifierSaveData();
    }

    public void ClearModifierSaveData(int sectionIndex) {
        m_trackInstance.ClearModifierSaveData(sectionIndex);
    }

    public void RegisterModifierSaveData(int sectionIndex, TrackModifier.ModifierSaveData[] modifierData) {
        m_trackInstance.RegisterModifierSaveData(sectionIndex, modifierData);
    }

    /// <summary>
    /// The track data is passed by value, so changes the track makes to it do not reach the caller.
    /// </summary>
    public void ApplyTrackModifiers(TrackProceduralData.TrackData trackData, ShipBehavior ship, int sectionIndex) {
        m_trackInstance.ApplyModifiers(trackData, ship, sectionIndex);
    }

    public void InvalidateModifiersTracking() {
        m_trackInstance.InvalidateModifiersTracking();
    }

    public void CleanupModifiersTracking() {
        m_trackInstance.CleanupModifiersTracking();
    }
}
