/*
 * Builds and manages a procedural track made of TrackSection objects, one per curve of
 * TrackSpline. Generation is a chain of coroutines that Update advances through EGenerationState:
 * base data (begin, precompute vertices, smooth normals across the whole track, generate vertices,
 * stitch), then two post-processing passes, then extraction into m_trackData, then finalization
 * with start/finish lines, saved modifiers and static batching. The editor path instead rebuilds,
 * synchronously, only the sections queued in m_sectionsPendingRefresh, a capped number per frame
 * and starting from a priority position. Normal smoothing pools every section's per-vertex data
 * into a static list, links each vertex to its nearest non-silent neighbours, and averages values
 * weighted by distance. The class also forwards procedural queries to m_trackData, runs
 * intersection tests, writes sections into a heightmap and keeps per-section modifier save data.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

///////////////////////////////////////////////////////////////////////////////

public class Track : SaveDataContainer<Track.TrackSaveData> {
	//////////////////////////////////////////////////////////////////////////
	// SUB-CLASSES

	[System.Serializable]
	public class SectionSaveData {
		/// <summary>
		/// Filled with the entry's array position by RegisterModifierSaveData; EndGeneration looks
		/// entries up by array position, not by this value.
		/// </summary>
		public int							m_sectionIndex = -1;
		/// <summary>
		/// Null when no modifiers were registered for the section or after ClearModifierSaveData;
		/// otherwise handed to TrackSection.SpawnModifiers at the end of generation.
		/// </summary>
		public TrackModifier.ModifierSaveData[] m_modifiers = null;
	}

	//----------------------------------------------------------------------------

	[System.Serializable]
	public class TrackSaveData : SaveableObject {
		/// <summary>
		/// BuildSaveData stores the same array reference as m_sectionsSaveData, so entries are
		/// shared between the save object and the live track.
		/// </summary>
		public SectionSaveData[]			m_sections = null;

		//------------------------------------------------------------------------

		public override int GetCurrentVersionNumber() {
			// Save-data format version; only 0 exists here.
			return 0;
		}
	};

	//////////////////////////////////////////////////////////////////////////

	#region Structs
	private struct SSectionEditorInfo {
		/// <summary>
		/// The section this request targets and the only field SectionInfoComparer compares.
		/// </summary>
		public int m_sectionIndex;
		/// <summary>
		/// Material later passed to TrackSection.GenerateEditorUV when the preview is built.
		/// </summary>
		public Material m_meshMaterial;
		/// <summary>
		/// Set to true once the preview has been finalized; GenerateEditorPreview picks up only
		/// entries where this is false, and processed entries stay in the list.
		/// </summary>
		public bool m_processed;
		
		//-------------------------------------------------------------------

		public SSectionEditorInfo(int index, Material material) {
			this.m_sectionIndex = index;
			this.m_meshMaterial = material;
			this.m_processed = false;
		}

		//-------------------------------------------------------------------

		public SSectionEditorInfo(int index, Material material, bool processed) {
			this.m_sectionIndex = index;
			this.m_meshMaterial = material;
			this.m_processed = processed;
		}
	}

	//-----------------------------------------------------------------------------

	private class SectionInfoComparer : IEqualityComparer<SSectionEditorInfo> {
		public SectionInfoComparer() {
		}

		//-------------------------------------------------------------------

		public bool Equals(SSectionEditorInfo info1, SSectionEditorInfo info2) {
			return (info1.m_sectionIndex == info2.m_sectionIndex);
		}

		//-------------------------------------------------------------------

		public int GetHashCode(SSectionEditorInfo obj) {
			return obj.m_sectionIndex.GetHashCode();
		}
	}

	//-----------------------------------------------------------------------------

	private class SGenerationInfo {
		public TrackSection Section { get; set; }
		/// <summary>
		/// Compared against null and refilled with CopyFrom elsewhere, so this holds a reference
		/// that may be reused between runs.
		/// </summary>
		public TrackSectionMesh.VertexGenerationInfo Info;
		public SGenerationInfo LeftNeighbour { get; set; }
		public SGenerationInfo RightNeighbour { get; set; }

		//-------------------------------------------------------------------

		public void SetNormal(Vector3 normal) {
			Info.Normal = normal;
		}

		//-------------------------------------------------------------------

		public void SetYOffset(float yOffset) {
			Info.YOffset = yOffset;
		}
	}
	#endregion

	//////////////////////////////////////////////////////////////////////////

	public enum EGenerationState {
		Idle = 0,
		BaseData,
		BaseDataDone,
		PostProcess,
		PostProcessDone,
		ExtractProcedural,
		ExtractProceduralDone,
		WriteToHeightmap
	};

	//////////////////////////////////////////////////////////////////////////

	[Header("Prefabs")]
	[SerializeField]
	private TrackSection				m_sectionPrefab = null;
	/// <summary>
	/// StartGenerate, StartFinalizeEditorTrack, RevertToEditorPreview and GenerateEditorPreview all
	/// log an error and stop unless TrackSpline, the section prefab and both line prefabs are set.
	/// </summary>
	[SerializeField]
	private TrackOrnament_ExtremityLine	m_startLinePrefab = null;
	[SerializeField]
	private TrackOrnament_ExtremityLine	m_finishLinePrefab = null;
	/// <summary>
	/// Table of modifier prefabs passed unchanged to TrackSection.SpawnModifiers.
	/// </summary>
	[SerializeField]
	private TrackModifier.TrackModifierEntry[] m_modifierPrefabs = null;
	/// <summary>
	/// In InflexTrackNormals the raw twist angle is multiplied by this ratio divided by the
	/// distance between consecutive vertices, so a larger ratio gives stronger banking.
	/// </summary>
	[Header("Auto-Twisting")]
	[SerializeField]
	[Range(0f, 10f)]
	private float						m_twistAngleRatio = 5.0f;
	/// <summary>
	/// When false, every YOffset written by InflexTrackNormals and SmoothTrackNormals is forced to
	/// 0, whatever was computed.
	/// </summary>
	[SerializeField]
	private bool						m_applyTwistOffset = false;
	/// <summary>
	/// Copied into each section when it is created; changing it later goes through the UseLODs
	/// setter, which pushes it to the existing sections.
	/// </summary>
	[Header("Perfs")]
	[SerializeField]
	private bool						m_useLOD = true;

	//-------------------------------------------------------------------------

	private List<TrackSection>			m_trackSections = null;
	/// <summary>
	/// Instantiated by SpawnExtremityLines at the end of generation and destroyed by
	/// ClearInGameOnlyData.
	/// </summary>
	private TrackOrnament_ExtremityLine m_startLine = null;
	/// <summary>
	/// Only created for tracks whose spline does not loop.
	/// </summary>
	private TrackOrnament_ExtremityLine m_finishLine = null;

	//-------------------------------------------------------------------------

	private List<SSectionEditorInfo>	m_sectionsPendingRefresh = new List<SSectionEditorInfo>();	
	/// <summary>
	/// Position in m_sectionsPendingRefresh where preview generation starts scanning, wrapping back
	/// to 0 afterwards; -1 means no priority and scanning starts at 0. Update resets it to -1 after
	/// each batch, so a priority lasts one frame.
	/// </summary>
	private int							m_refreshPriorityIndex = 0;
	/// <summary>
	/// Shared sample data: cleared when generation starts, filled during extraction, read by the
	/// GetProceduralData family and drawn by OnDrawGizmos.
	/// </summary>
	private TrackProceduralData			m_trackData = new TrackProceduralData();

	//-------------------------------------------------------------------------

	private SectionSaveData[]			m_sectionsSaveData = null;

	//-------------------------------------------------------------------------

	private static List<SGenerationInfo> m_generationInfoCache = new List<SGenerationInfo>(400);
	/// <summary>
	/// Both caches are static, so all Track instances share them. This one holds a copy of the live
	/// list taken before smoothing: each vertex's own values are read from the copy while results
	/// go into the live list, and the neighbour links copied into it still point at live-list
	/// nodes.
	/// </summary>
	private static List<SGenerationInfo> m_rawGenerationInfoCache = new List<SGenerationInfo>(400);

	//////////////////////////////////////////////////////////////////////////

	public Bezier						TrackSpline { get; set; }

	/// <summary>
	/// Returns the live list itself; it is null until CreateSections or InsertSection runs and
	/// again after RefreshSections or ClearProcedural.
	/// </summary>
	public List<TrackSection>			Sections { get { return m_trackSections; } }
	#region Use Data Stubts
	/// <summary>
	/// Only meaningful after extraction has filled m_trackData.
	/// </summary>
	public float						TrackLength { get { return m_trackData.TrackLength; } }
	/// <summary>
	/// Reciprocal of the first section's transversal subdivisions, so 10 subdivisions give 0.1; it
	/// needs at least one section to exist.
	/// </summary>
	public float SamplingRatio			{ get { return 1f / m_trackSections[0].NumTransversalSubdivisions; } }
	#endregion

	/// <summary>
	/// Non-null only during a StartWriteToHeightmap call, because WriteToHeightmap sets m_heightmap
	/// back to null before returning.
	/// </summary>
	public Heightmap					Heightmap { get { return m_heightmap; } }

	#region Extraction
	/// <summary>
	/// True while ExtractProceduralData_Standalone is running.
	/// </summary>
	public bool							IsExtracting { get; set; }
	/// <summary>
	/// Rises by 1/count per section and is then set to exactly 1; with 3 sections it reads about
	/// 0.33, 0.67, 1.0 and then 1.
	/// </summary>
	public float						ExtractProceduralProgress { get { return m_extractProceduralProgress; } }
	#endregion

	#region Physics
	/// <summary>
	/// Result of the last finished Intersects coroutine; read it only once IsComputingIntersection
	/// has gone back to false.
	/// </summary>
	public bool							LastIntersectResult { get; private set; }
	public bool							IsComputingIntersection { get; set; }
	#endregion

	#region Perfs
	/// <summary>
	/// The setter acts only when the value changes and then pushes it to every existing section;
	/// sections created later read m_useLOD when they are instantiated.
	/// </summary>
	public bool							UseLODs {
											get { return m_useLOD; }
											set { if (m_useLOD != value) { m_useLOD = value;
																		   if (m_trackSections != null) {
																				for (int i = 0; i < m_trackSections.Count; ++i) {
																					m_trackSections[i].UseLODs = value;
																				}
																		   }
											}
										}
	}
	/// <summary>
	/// Normal cap on how many pending previews Update builds in one frame.
	/// </summary>
	private const int					m_regularMaxEditorPreviews = 8;
	/// <summary>
	/// ForceEditorPreviews_Async raises this to 1000 for a single Update, after which Update sets
	/// it back to the regular cap.
	/// </summary>
	private int							m_currentMaxEditorPreviews = m_regularMaxEditorPreviews;
	#endregion

	//-------------------------------------------------------------------------

	private List<TrackSection>			m_editorPreviewsList = new List<TrackSection>(m_regularMaxEditorPreviews);

	//-------------------------------------------------------------------------

	private EGenerationState			m_generationState = EGenerationState.Idle;
	/// <summary>
	/// Set only for the duration of StartWriteToHeightmap.
	/// </summary>
	private Heightmap					m_heightmap = null;
	/// <summary>
	/// True when StartFinalizeEditorTrack started the pipeline; it makes UpdateGeneration call
	/// EndGeneration with clearProcedural false.
	/// </summary>
	private bool						m_fromEditor = false;

	//-------------------------------------------------------------------------

	private float						m_extractProceduralProgress = 0f;

	//////////////////////////////////////////////////////////////////////////

	public override int GetFileCompatibilityVersion() {
		// Version of this container's file layout.
		return 1;
	}
	#region Save/Load

	//----------------------------------------------------------------------------
	public override void BuildSaveData(ref TrackSaveData saveData) {
		// Stores the live array, not a copy, so later changes to its entries also reach saveData.
		saveData.m_sections = m_sectionsSaveData;
	}
	
	//----------------------------------------------------------------------------

	public override void SetFromSaveData(TrackSaveData saveData) {
		// A null saveData clears any modifier data held by the track.
		if (saveData != null) {
			m_sectionsSaveData = saveData.m_sections;
		} else { 
			m_sectionsSaveData = null;
		}
	}
	#endregion

	//////////////////////////////////////////////////////////////////////////
	/// STANDARD UNITY PATTERN
	private void Update() {
		// generate pending previews async
		if (m_sectionsPendingRefresh.Count > 0) {
			// Builds up to the current cap of pending previews synchronously in this frame. The
			// list is not emptied; processed entries stay with m_processed set until
			// ClearEditorPreviewRequests.
			GenerateEditorPreview(m_sectionsPendingRefresh, null, m_currentMaxEditorPreviews);

			m_refreshPriorityIndex = -1;
			m_currentMaxEditorPreviews = m_regularMaxEditorPreviews;
		}

		// Runs every frame, after the preview work, to advance the asynchronous pipeline.
		UpdateGeneration();
	}

	//----------------------------------------------------------------------------

	private void OnDrawGizmos() {
		// Draws a small red sphere at the curvature centre of every extracted sample; nothing is
		// drawn before extraction.
		foreach (TrackProceduralData.DataEntry e in m_trackData.m_data) {
			Gizmos.color = Color.red;
			Gizmos.DrawSphere(e.CurvatureCenter, 0.05f);
		}
	}
	
	//----------------------------------------------------------------------------
	// END STANDARD UNITY PATTERN
	//////////////////////////////////////////////////////////////////////////
	#region Generate
	
	//----------------------------------------------------------------------------

	public bool IsGenerating() {
		return (m_generationState != EGenerationState.Idle);
	}

	//----------------------------------------------------------------------------

	public bool StartGenerate() {
		// The runtime entry point. It needs the spline and all three prefabs, and it recreates the
		// sections from the spline.
		if(TrackSpline == null
		   || m_sectionPrefab == null
		   || m_startLinePrefab == null
		   || m_finishLinePrefab == null) {
			Debug.LogError("Invalid member in TrackMesh instance.");
			return false;
		}

		// Puts the track object at the world origin with no rotation before the new sections are
		// parented to it.
		transform.position = Vector3.zero;
		transform.rotation = Quaternion.identity;

		m_trackData.Clear();
		CreateSections();
		
		// A runtime build, so EndGeneration will be told to clear procedural data.
		m_fromEditor = false;
		StartCoroutine(GenerateSectionsBaseData(true));
		return true;
	}

	//----------------------------------------------------------------------------

	private void UpdateGeneration() {
		// Called once per frame. A ...Done state starts the next coroutine, and that coroutine
		// sets its in-progress state before its first yield, so the same stage is never started
		// twice. In-progress states fall through to default and wait.
		if (m_generationState != EGenerationState.Idle) {
			switch (m_generationState) {
				case EGenerationState.BaseDataDone:
					StartCoroutine(ApplyPostGenerationPasses());
					break;
				case EGenerationState.PostProcessDone:
					StartCoroutine(ExtractProceduralData());
					break;
				case EGenerationState.ExtractProceduralDone:
					// The last stage: finalize sections and spawn lines and modifiers, force a
					// collection, batch the static geometry, and return to Idle so IsGenerating
					// reports false.
					EndGeneration(!m_fromEditor);
					// ensure memory pollution is cleaned and do this after extraction 
					System.GC.Collect();
					BuildStaticBatches();
					m_generationState = EGenerationState.Idle;
					break;
				// Stays in this state until every section's WritingHeightmap flag has cleared.
				case EGenerationState.WriteToHeightmap:
					{
						bool stillWriting = false;
						for (int i = 0; i < m_trackSections.Count; ++i) {
							if (m_trackSections[i].WritingHeightmap == true) {
								stillWriting = true;
								break;
							}
						}

						if (stillWriting == false) {
							m_generationState = EGenerationState.Idle;
						}
					}
					break;
				default:
					break;
			}
		}
	}

	//----------------------------------------------------------------------------

	private IEnumerator GenerateSectionsBaseData(bool processNormals) {
		// Each step handles one section and then yields, so the work is spread over several
		// frames. The passes are separate because each needs the previous pass done for all
		// sections: precomputed raw vertices feed the whole-track normal smoothing, and stitching
		// runs only after every section has generated its vertices.
		m_generationState = EGenerationState.BaseData;

		bool allValid = true;

		for(int i = 0; i < m_trackSections.Count; ++i) {
			allValid &= m_trackSections[i].BeginGenerate();
			yield return null;
		}

		// If any BeginGenerate failed, every later pass is skipped, but the state still reaches
		// BaseDataDone and the pipeline carries on to the next stages.
		if(allValid) { 
			for(int i = 0; i < m_trackSections.Count; ++i) {
				m_trackSections[i].PreComputeVertices(processNormals);
				yield return null;
			}

			if (processNormals && m_trackSections.Count > 0) {
				ProcessTrackNormals(m_trackSections);
				yield return null;
			}

			for(int i = 0; i < m_trackSections.Count; ++i) {
				m_trackSections[i].GenerateVertices();
				yield return null;
			}

			for(int i = 0; i < m_trackSections.Count; ++i) {
				m_trackSections[i].StitchToPreviousSection();
				yield return null;
			}
		}

		m_generationState = EGenerationState.BaseDataDone;
	}

	//----------------------------------------------------------------------------

	private IEnumerator ApplyPostGenerationPasses() {
		// Every section finishes pass 1 before any section starts pass 2, one section per frame.
		m_generationState = EGenerationState.PostProcess;

		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].PostComputeVerticesPass1();
			yield return null;
		}

		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].PostComputeVerticesPass2();
			yield return null;
		}

		m_generationState = EGenerationState.PostProcessDone;
	}

	//----------------------------------------------------------------------------

	private IEnumerator ExtractProceduralData() {
		// Rebuilds m_trackData from scratch. Spline times are refreshed per section just before
		// that section's data is appended, and sections are appended in list order.
		m_generationState = EGenerationState.ExtractProcedural;

		m_trackData.Clear();
		m_trackData.TrackSamplingRatio = SamplingRatio;

		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].RefreshSplineTimes();
			m_trackSections[i].ExtractProceduralData(ref m_trackData);
			yield return null;
		}

		m_generationState = EGenerationState.ExtractProceduralDone;
	}

	//----------------------------------------------------------------------------

	public IEnumerator ExtractProceduralData_Standalone(List<TrackSection> trackSections) {
		// A version for a caller-supplied list that the caller must run as a coroutine. It leaves
		// m_generationState alone, reports ExtractProceduralProgress and IsExtracting, and does
		// not call RefreshSplineTimes.
		IsExtracting = true;
		m_extractProceduralProgress = 0f;

		m_trackData.Clear();
		m_trackData.TrackSamplingRatio = SamplingRatio;

		for(int i = 0; i < trackSections.Count; ++i) {
			trackSections[i].ExtractProceduralData(ref m_trackData);
			// With an empty list the loop never runs, so there is no division by zero and progress
			// goes straight to 1.
			m_extractProceduralProgress += 1f / trackSections.Count;
			yield return null;
		}

		m_extractProceduralProgress = 1f;
		IsExtracting = false;
	}

	//----------------------------------------------------------------------------

	private void EndGeneration(bool clearProcedural) {
		// Modifiers get a running start distance: with section lengths 50 and 30, section 0 starts
		// at 0 and section 1 at 50. When save data exists, it must have an entry for every section
		// index.
		SpawnExtremityLines();

		float startDistance = 0f;
		for(int i = 0; i < m_trackSections.Count; ++i) {
			TrackSection section = m_trackSections[i];
			section.EndGenerate(clearProcedural, this);
			if (m_sectionsSaveData != null) {
				section.SpawnModifiers(this, startDistance, m_sectionsSaveData[i].m_modifiers, m_modifierPrefabs);
			}
			startDistance += section.Length;
		}
	}
	
	//----------------------------------------------------------------------------

	public void BeginDecorate(List<TrackSection> trackSections = null) {
		// With no list given, every section of the track is decorated.
		if (trackSections == null) {
			trackSections = m_trackSections;
		}
		for (int i = 0; i < trackSections.Count; ++i) {
			trackSections[i].BeginDecorate();
		}
	}

	//----------------------------------------------------------------------------

	public void EndDecorate(List<TrackSection> trackSections = null) {
		if (trackSections == null) {
			trackSections = m_trackSections;
		}
		for (int i = 0; i < trackSections.Count; ++i) {
			trackSections[i].EndDecorate();
		}
		// Forces a full garbage collection after decoration ends.
		System.GC.Collect();
	}
	
	#endregion
	//////////////////////////////////////////////////////////////////////////
	#region Editor Refresh
	
	//----------------------------------------------------------------------------

	public void ForceEditorPreviews_Sync() {
		// Builds up to 1000 pending previews at once, starting from the first entry, instead of
		// waiting for Update.
		m_refreshPriorityIndex = 0;
		GenerateEditorPreview(m_sectionsPendingRefresh, null, 1000);
	}

	//----------------------------------------------------------------------------

	public void ForceEditorPreviews_Async() {
		// Only raises the cap; the work happens on the next Update, which then restores the
		// regular cap.
		m_refreshPriorityIndex = 0;
		m_currentMaxEditorPreviews = 1000;
	}

	//----------------------------------------------------------------------------

	public void RegenerateAllPreviews() {
		// Queues every section with its current material and no priority; the previews are built
		// by later Updates.
		for (int i = 0; i < m_trackSections.Count; ++i) {
			RequestSectionEditorPreview(m_trackSections[i].SectionIndex, m_trackSections[i].CurrentMaterial, false);
		}
	}

	//----------------------------------------------------------------------------

	public bool StartFinalizeEditorTrack() {
		// Runs the same asynchronous pipeline as StartGenerate, but on the existing sections: it
		// restores their original materials first and does not recreate the sections.
		if (TrackSpline == null
		   || m_sectionPrefab == null
		   || m_startLinePrefab == null
		   || m_finishLinePrefab == null) {
			Debug.LogError("Invalid member in TrackMesh instance.");
			return false;
		}

		m_trackData.Clear();
		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].RestoreOriginalMaterial();
		}

		m_fromEditor = true;
		StartCoroutine(GenerateSectionsBaseData(true));
		return true;
	}

	//----------------------------------------------------------------------------

	public void RevertToEditorPreview() {
		// Switches the sections back to their editor materials and removes in-game data, including
		// the start/finish lines and the modifier save data.
		if (TrackSpline == null
		   || m_sectionPrefab == null
		   || m_startLinePrefab == null
		   || m_finishLinePrefab == null) {
			Debug.LogError("Invalid member in TrackMesh instance.");
			return;
		}

		for (int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].RestoreEditorMaterial();
		}

		ClearInGameOnlyData();
	}

	//----------------------------------------------------------------------------

	private void GenerateEditorPreview(List<SSectionEditorInfo> sectionInfos, Material material, int maxCount) {
		// Once validation passes, the two-argument overload builds the meshes. Only if it succeeds
		// are the requests walked again, in the same order, to finalize each section and mark its
		// request processed; on failure nothing is marked, so the same requests are retried next
		// frame.
		if (TrackSpline == null
		   || m_sectionPrefab == null
		   || m_startLinePrefab == null
		   || m_finishLinePrefab == null) {
			Debug.LogError("Invalid member in TrackMesh instance.");
			return;
		}

		if (GenerateEditorPreview(sectionInfos, maxCount)) {
			int processedCount = 0;
			// Starts at the priority position and wraps to 0 through the i = -1 reset when the
			// priority is above 0; with 5 entries and priority 3 the order is 3, 4, 0, 1, 2.
			for (int i = (m_refreshPriorityIndex >= 0) ? m_refreshPriorityIndex : 0; i < sectionInfos.Count; ++i) {

				int unprocessedSectionsCount = 0;
				for (int u = 0; u < sectionInfos.Count; ++u) {
					if (!sectionInfos[u].m_processed) {
						++unprocessedSectionsCount;
					}
				}


				SSectionEditorInfo info = sectionInfos[i];
				if (info.m_processed == false) {
					// Marks the entry at list position m_sectionIndex, which relies on
					// RequestSectionEditorPreview keeping each request at the position equal to
					// its section index. Requests with an out-of-range index are counted but never
					// marked.
					if (info.m_sectionIndex >= 0 && info.m_sectionIndex < m_trackSections.Count) {
						m_trackSections[info.m_sectionIndex].EndGenerate(false, this);
						m_sectionsPendingRefresh[info.m_sectionIndex] = new SSectionEditorInfo(m_sectionsPendingRefresh[info.m_sectionIndex].m_sectionIndex, m_sectionsPendingRefresh[info.m_sectionIndex].m_meshMaterial, true);
					}

					++processedCount;
				}
				// Stops at the per-call cap or once as many entries have been handled as remained
				// unprocessed.
				if(processedCount >= maxCount || processedCount >= unprocessedSectionsCount) {
					break;
				}

				if(m_refreshPriorityIndex > 0 && i == sectionInfos.Count - 1) {
					i = -1;
				}
			}
		}
	}

	//----------------------------------------------------------------------------

	public void SetSectionMaterial(int sectionIndex, Material material) {
		// Does nothing when the list is null or the index is out of range.
		if (m_trackSections != null
			&& sectionIndex >= 0
			&& sectionIndex < m_trackSections.Count) {
			m_trackSections[sectionIndex].SetMaterial(material);
		}
	}

	//----------------------------------------------------------------------------

	public void SetSectionVisible(int sectionIndex, bool visible) {
		if (m_trackSections != null
			&& sectionIndex >= 0
			&& sectionIndex < m_trackSections.Count) {
			// Visibility is the section GameObject's active state, so a hidden section's
			// components also stop updating.
			m_trackSections[sectionIndex].gameObject.SetActive(visible);
		}
	}

	//----------------------------------------------------------------------------

	public void RequestSectionEditorPreview(int sectionIndex, Material meshMaterial, bool prioritize) {
		// When the section already has a request, it is reset to unprocessed with the new
		// material. With prioritize set, the priority position moves to it if there is no priority
		// yet, if it sits just before the current priority, or, on looping splines, if the
		// priority is 0 and this is the last curve.
		bool modified = false;
		for (int i = 0; i < m_sectionsPendingRefresh.Count; ++i) {
			if (m_sectionsPendingRefresh[i].m_sectionIndex == sectionIndex) {
				// Updates material, just in case
				m_sectionsPendingRefresh[i] = new SSectionEditorInfo(m_sectionsPendingRefresh[i].m_sectionIndex, meshMaterial, false);
				if (prioritize) {
					if (m_refreshPriorityIndex == -1
						|| i == m_refreshPriorityIndex - 1
						|| (TrackSpline.Loop && m_refreshPriorityIndex == 0 && i == TrackSpline.CurveCount - 1)) {
						m_refreshPriorityIndex = i;
					}
				}
				modified = true;
				break;
			}
		}
		// With no existing request, the list is padded with placeholder requests up to
		// sectionIndex and the new one goes in at that position. With entries 0 and 1 and a
		// request for 4, placeholders 2 and 3 are added first, and they are unprocessed, so those
		// sections are rebuilt too.
		if(!modified) {
			int placeholderIndex = m_sectionsPendingRefresh.Count;
			while (m_sectionsPendingRefresh.Count < sectionIndex) {
				m_sectionsPendingRefresh.Add(new SSectionEditorInfo(placeholderIndex, meshMaterial));
				placeholderIndex++;
			}
			m_sectionsPendingRefresh.Insert(sectionIndex, new SSectionEditorInfo(sectionIndex, meshMaterial));
			// Points the priority at the last list entry, which is the new request when it was
			// appended at the end.
			if(prioritize && m_refreshPriorityIndex == -1) {
				m_refreshPriorityIndex = m_sectionsPendingRefresh.Count - 1;
			}
		}


		// Flags every section whose SectionIndex matches, so during an index shift two sections
		// can be flagged at once.
		for (int i = 0; i < m_trackSections.Count; ++i) {
			if (m_trackSections[i].SectionIndex == sectionIndex) {
				m_trackSections[i].IsPendingEditorRefresh = true;
			}
		}
	}

	//----------------------------------------------------------------------------
		
	public void ClearEditorPreviewRequests() {
		// Resets the queue, the priority and every section's pending flag.
		m_sectionsPendingRefresh.Clear();
		m_refreshPriorityIndex = -1;

		if (m_trackSections != null) {
			for (int i = 0; i < m_trackSections.Count; ++i) {
				m_trackSections[i].IsPendingEditorRefresh = false;
			}
		}
	}

	//----------------------------------------------------------------------------

	public void RefreshSections(bool regen) {
		// Drops only the list reference; the section objects are not destroyed here. With regen
		// set, a new set is created from the spline.
		ClearEditorPreviewRequests();
		m_trackSections = null;
		if (regen) {
			CreateSections();
		}
	}

	//----------------------------------------------------------------------------

	public void RemoveSection(int sectionIndex, bool destroy = true) {
		// Unlinks the section from its neighbours, optionally destroys it, and lowers the
		// SectionIndex of every later section by 1.
		if (m_trackSections != null && sectionIndex >=0 && sectionIndex < m_trackSections.Count) {
			TrackSection section = m_trackSections[sectionIndex];

			if (section.NextSection != null) {
				section.NextSection.PreviousSection = section.PreviousSection;
			}
			if (section.PreviousSection != null) {
				section.PreviousSection.NextSection = section.NextSection;
			}
			if (destroy) {
				GameObject.Destroy(section.gameObject);
			}
			m_trackSections.RemoveAt(sectionIndex);

			for (int i = sectionIndex; i < m_trackSections.Count; ++i) {
				m_trackSections[i].SectionIndex--;
			}

			// Trims the last pending request when it points at or past the removed index; with
			// requests 0 to 4 and section 2 removed, request 4 goes and 0 to 3 remain.
			if(m_sectionsPendingRefresh.Count > 0) {
				if(m_sectionsPendingRefresh[m_sectionsPendingRefresh.Count - 1].m_sectionIndex >= sectionIndex) {
					m_sectionsPendingRefresh.RemoveAt(m_sectionsPendingRefresh.Count - 1);
				}
			}
		}
	}

	//----------------------------------------------------------------------------

	public void InsertSection(int sectionIndex) {
		// Negative indices are ignored and indices past the end are clamped to an append. The new
		// section is linked to its neighbours through ComputeSectionIndex, which wraps on looping
		// splines.
		if (sectionIndex < 0) {
			return;
		}
		if (m_trackSections == null) {
			m_trackSections = new List<TrackSection>();
		}
		if (sectionIndex > m_trackSections.Count) {
			sectionIndex = m_trackSections.Count;
		}

		TrackSection section = GameObject.Instantiate(m_sectionPrefab) as TrackSection;
		section.transform.parent = transform;
		section.SectionIndex = sectionIndex;
		section.TrackSpline = TrackSpline;
		section.UseLODs = m_useLOD;
	
		m_trackSections.Insert(sectionIndex, section);

		int prevIndex = ComputeSectionIndex(sectionIndex - 1);
		if(prevIndex >= 0 && prevIndex < m_trackSections.Count) {
			section.PreviousSection = m_trackSections[prevIndex];
			m_trackSections[prevIndex].NextSection = section;
		}

		int nextIndex = ComputeSectionIndex(sectionIndex + 1);
		if (nextIndex >= 0 && nextIndex < m_trackSections.Count) {
			section.NextSection = m_trackSections[nextIndex];
			m_trackSections[nextIndex].PreviousSection = section;
		}

		// Resets the track ends after the insert: on a loop the first and last sections point at
		// each other, otherwise both ends are null.
		m_trackSections[0].PreviousSection = TrackSpline.Loop ? m_trackSections[m_trackSections.Count - 1] : null;
		m_trackSections[m_trackSections.Count - 1].NextSection = TrackSpline.Loop ? m_trackSections[0] : null;

		// Each later section is queued under its old index and then shifted. Inserting at 1 into
		// sections 0 to 2 queues 1 and 2 here, and the step below adds 3, which covers the new
		// section and both shifted ones.
		for (int i = sectionIndex + 1; i < m_trackSections.Count; ++i) {
			RequestSectionEditorPreview(m_trackSections[i].SectionIndex, m_trackSections[i].CurrentMaterial, false);
			m_trackSections[i].SectionIndex++;
		}

		// N.B. refresh last section, in case the list previously had length < sectionIndex and therefore force index jump
		if(m_sectionsPendingRefresh.Count > 0) {
			if(m_sectionsPendingRefresh[m_sectionsPendingRefresh.Count - 1].m_sectionIndex > sectionIndex) {
				RequestSectionEditorPreview(m_sectionsPendingRefresh[m_sectionsPendingRefresh.Count - 1].m_sectionIndex + 1, m_sectionsPendingRefresh[m_sectionsPendingRefresh.Count - 1].m_meshMaterial, false);
			}
		}
	}

	//----------------------------------------------------------------------------

	public int ComputeSectionIndex(int index) {
		// With 5 sections on a looping spline, 7 maps to 2 and -1 to 4; on an open spline any
		// out-of-range index gives -1. Below -Count the result is still negative, for example -6
		// gives -1, and callers treat any negative value as no section.
		if (m_trackSections.Count == 0) {
			return -1;
		}
		if (index < m_trackSections.Count && index >= 0) {
			return index;
		}
		if (TrackSpline.Loop) {
			if(index >= m_trackSections.Count) {
				return index % m_trackSections.Count;
			}
			else {
				return m_trackSections.Count + index;
			}
		}

		return -1;
	}

	//----------------------------------------------------------------------------

	public void SetPreviousSection(int sectionIndex, int prevSectionIndex) {
		if (m_trackSections != null
			&& sectionIndex >= 0
			&& sectionIndex < m_trackSections.Count) {
			// An out-of-range neighbour on an open spline resolves to -1, which clears the link.
			prevSectionIndex = ComputeSectionIndex(prevSectionIndex);
			m_trackSections[sectionIndex].PreviousSection = (prevSectionIndex >= 0) ? m_trackSections[prevSectionIndex] : null;
		}
	}

	//----------------------------------------------------------------------------

	public void SetNextSection(int sectionIndex, int nextSectionIndex) {
		if (m_trackSections != null
			&& sectionIndex >= 0
			&& sectionIndex < m_trackSections.Count) {
			// Uses the same wrapping rule, so on a loop an index of Count links back to section 0.
			nextSectionIndex = ComputeSectionIndex(nextSectionIndex);
			m_trackSections[sectionIndex].NextSection = (nextSectionIndex >= 0) ? m_trackSections[nextSectionIndex] : null;
		}
	}

	//----------------------------------------------------------------------------

	private void BuildStaticBatches() {
		// Combines all border objects into one static batch and all ground meshes into another,
		// both rooted at this object. Unity's static batching expects the combined objects not to
		// move afterwards.
		List<GameObject> staticObjectsBorders = new List<GameObject>();
		for (int i = 0; i < m_trackSections.Count; ++i) {
			TrackSection section = m_trackSections[i];
			if (section.SectionLeftBorder != null) {
				staticObjectsBorders.Add(section.SectionLeftBorder.gameObject);
			}
			if (section.SectionRightBorder != null) {
				staticObjectsBorders.Add(section.SectionRightBorder.gameObject);
			}
		}
		StaticBatchingUtility.Combine(staticObjectsBorders.ToArray(), gameObject);

		List<GameObject> staticObjectsGround = new List<GameObject>();
		for (int i = 0; i < m_trackSections.Count; ++i) {
			TrackSection section = m_trackSections[i];
			if (section.SectionMesh != null) {
				staticObjectsGround.Add(section.SectionMesh.gameObject);
			}
		}
		StaticBatchingUtility.Combine(staticObjectsGround.ToArray(), gameObject);
	}

	//----------------------------------------------------------------------------

	private void CreateSections() {

		// Creates one section per spline curve, chained in order. A looping spline also links the
		// last section back to the first.
		TrackSection previous = null;

		m_trackSections = new List<TrackSection>();

		for (int i = 0; i < TrackSpline.CurveCount; i++) {
			TrackSection section = GameObject.Instantiate(m_sectionPrefab) as TrackSection;
			section.transform.parent = transform;
			section.SectionIndex = i;
			section.TrackSpline = TrackSpline;
			section.PreviousSection = previous;
			section.UseLODs = m_useLOD;

			if (previous != null)
				previous.NextSection = section;
			m_trackSections.Add(section);
			previous = section;
		}

		if (TrackSpline.Loop && m_trackSections.Count > 0) {
			m_trackSections[0].PreviousSection = m_trackSections[m_trackSections.Count - 1];
			m_trackSections[m_trackSections.Count - 1].NextSection = m_trackSections[0];
		}
	}
	
	//----------------------------------------------------------------------------

	private bool GenerateEditorPreview(List<SSectionEditorInfo> sections, int maxCount) {
		// Gathers the target sections into m_editorPreviewsList in ascending SectionIndex order,
		// skipping duplicates, using the same start-and-wrap walk as the caller. Ascending order
		// matters because ProcessTrackNormals takes the first and last entries as the range of
		// vertices to smooth.
		m_editorPreviewsList.Clear();

		int handledCount = 0;
		for (int i = (m_refreshPriorityIndex >= 0 ? m_refreshPriorityIndex : 0); i < sections.Count; ++i) {
			SSectionEditorInfo info = sections[i];
			if(info.m_processed == false) {
				if (info.m_sectionIndex >= 0 && info.m_sectionIndex < m_trackSections.Count) {

					// Counts the listed sections with a lower index; adding 3 to [2, 5] gives an
					// insert position of 1 and the list [2, 3, 5].
					int insertIndex = 0;
					bool found = false;
					for (int j = 0; j < m_editorPreviewsList.Count; ++j) {
						if (m_editorPreviewsList[j].SectionIndex == info.m_sectionIndex) {
							found = true;
							break;
						}
						if (m_editorPreviewsList[j].SectionIndex < info.m_sectionIndex) {
							++insertIndex;
						}
					}

					if (!found) {
						m_editorPreviewsList.Insert(insertIndex, m_trackSections[info.m_sectionIndex]);
					}
				}
				++handledCount;
			}
			if (handledCount >= maxCount || handledCount >= sections.Count) {
				break;
			}
			if (m_refreshPriorityIndex > 0 && i == sections.Count - 1) {
				i = -1;
			}
		}

		// Fails as soon as any listed section's BeginGenerate fails, and then no UVs or stitching
		// are done.
		bool generated = GenerateSectionsBaseData(m_editorPreviewsList, true);
	
		if (generated) {

			handledCount = 0;
			for (int i = (m_refreshPriorityIndex >= 0 ? m_refreshPriorityIndex : 0); i < sections.Count; ++i) {
				SSectionEditorInfo info = sections[i];
				if (info.m_processed == false) {
					if (info.m_sectionIndex >= 0 && info.m_sectionIndex < m_trackSections.Count) {
						m_trackSections[info.m_sectionIndex].GenerateEditorUV(info.m_meshMaterial);
					}
					++handledCount;
				}
				if (handledCount >= maxCount || handledCount >= sections.Count) {
					break;
				}
				if (m_refreshPriorityIndex > 0 && i == sections.Count - 1) {
					i = -1;
				}
			}

			// Every section is restitched, not just the rebuilt ones, so the seams between rebuilt
			// sections and their neighbours are updated too.
			for (int i = 0; i < m_trackSections.Count; ++i) {
				m_trackSections[i].StitchToPreviousSection();
			}
		}

		return generated;
	}

	//----------------------------------------------------------------------------

	private bool GenerateSectionsBaseData(List<TrackSection> sections, bool processNormals) {
		// The synchronous version of the coroutine, used by the editor: it returns at the first
		// failing BeginGenerate, leaving later sections unbegun. It also marks each rebuilt
		// section's heightmap as changed and clears its pending-refresh flag.
		bool valid = true;

		for (int i = 0; i < sections.Count; ++i) {
			valid &= sections[i].BeginGenerate();
			if(valid == false) {
				return false;
			}
		}

		if (valid) {
			for (int i = 0; i < sections.Count; ++i) {
				sections[i].PreComputeVertices(processNormals);
			}

			if(processNormals && sections.Count > 0) {
				ProcessTrackNormals(sections);
			}

			for (int i = 0; i < sections.Count; ++i) {
				sections[i].GenerateVertices();
				sections[i].HasHeightmapChanged = true;
				sections[i].IsPendingEditorRefresh = false;
			}

			for (int i = 0; i < sections.Count; ++i) {
				sections[i].StitchToPreviousSection();
			}
		}

		return valid;
	}

	//----------------------------------------------------------------------------

	private void InflexTrackNormals(ref SGenerationInfo[] generationInfo) {
		// Auto-banks the track. Each vertex's normal is rotated around its direction by an angle
		// taken from how much the left vector (direction cross normal) turns since the previous
		// vertex. Angles are measured on an untouched copy, so rotated normals never feed back
		// into later measurements. On open splines vertex 0 is skipped because it has no
		// predecessor.
		int i = 0;
		SGenerationInfo[] rawGenerationInfo = new SGenerationInfo[generationInfo.Length];
		foreach (SGenerationInfo info in generationInfo) {
			rawGenerationInfo[i] = new SGenerationInfo {
				Section = info.Section,
				Info = new TrackSectionMesh.VertexGenerationInfo(info.Info)
			};
			++i;
		}

		bool continuousRun = true;
		float prevTwistAngle = 0f;
		for (int j = 0; j < rawGenerationInfo.Length; ++j) {
			if(j == 0 && !TrackSpline.Loop) {
				continue;
			}

			TrackSectionMesh.VertexGenerationInfo currVertexGenerationInfo = rawGenerationInfo[j].Info;
			TrackSectionMesh.VertexGenerationInfo prevVertexGenerationInfo = rawGenerationInfo[(j >= 1 ? j - 1 : rawGenerationInfo.Length - 1)].Info;

			Vector3 currLeftVector = Vector3.Cross(currVertexGenerationInfo.Direction, currVertexGenerationInfo.Normal);
			Vector3 prevLeftVector = Vector3.Cross(prevVertexGenerationInfo.Direction, prevVertexGenerationInfo.Normal);

			float twistAngle = 0f;
			if(currLeftVector.sqrMagnitude > 0f && prevLeftVector.sqrMagnitude > 0f) {
				// The sign is positive when the cross product of the two left vectors points along
				// the current normal, so left and right turns bank in opposite directions.
				twistAngle = Vector3.Angle(currLeftVector, prevLeftVector) * Mathf.Sign(Vector3.Dot(Vector3.Cross(currLeftVector, prevLeftVector), currVertexGenerationInfo.Normal));
				// A 3 degree turn between vertices 0.5 apart with a ratio of 5 gives 3 x (1 / 0.5)
				// x 5 = 30 degrees before shaping.
				float distanceComp = 1f / (Vector3.Distance(currVertexGenerationInfo.Position, prevVertexGenerationInfo.Position)) * m_twistAngleRatio;
				twistAngle *= distanceComp;
			
				// Smooth curve
				twistAngle = Mathf.SmoothStep(0f, 30f, Mathf.Max(0f, Mathf.Abs(twistAngle) - 2f) / 30f) * Mathf.Sign(twistAngle);

				// Limits the change from one vertex to the next to 5 degrees, so with a previous
				// angle of 0 the 29.6 above becomes 5.
				if(Mathf.Abs(twistAngle - prevTwistAngle) > 5f) {
					twistAngle = prevTwistAngle + Mathf.Sign(twistAngle - prevTwistAngle) * 5f;
				}
			}

			Vector3 newNormal = Quaternion.AngleAxis(twistAngle, currVertexGenerationInfo.Direction) * currVertexGenerationInfo.Normal;

			// Half the width times the sine of the bank angle: width 10 at 30 degrees gives 2.5.
			// It is applied only when m_applyTwistOffset is set.
			float yOffset = Mathf.Abs(currVertexGenerationInfo.Width * Mathf.Sin(twistAngle * Mathf.Deg2Rad) * 0.5f);
			generationInfo[j].SetNormal(newNormal);
			generationInfo[j].SetYOffset(m_applyTwistOffset ? yOffset : 0f);
			prevTwistAngle = twistAngle;

			// On the first pass, the loop restarts once from index 0 so that early vertices see
			// the prevTwistAngle left by the last vertex.
			if(continuousRun && j == rawGenerationInfo.Length - 1) {
				j = -1;
				continuousRun = false;
			}
		}
	}

	//----------------------------------------------------------------------------

	private void SmoothTrackNormals(ref List<SGenerationInfo> generationInfo, int smoothDepth, int startIndex = 0, int maxCount = -1) {
		// Returns without change when depth is 0 or the list has no more entries than the depth. A
		// maxCount of -1 means the whole list.
		if(smoothDepth == 0 || generationInfo.Count <= smoothDepth) {
			return;
		}

		if(maxCount == -1) {
			maxCount = generationInfo.Count;
		}
		
		// Grows the static copy with new nodes as needed and then refreshes every node from the
		// live list, reusing existing Info objects through CopyFrom to avoid allocations.
		if (m_rawGenerationInfoCache.Count < generationInfo.Count) {
			List<SGenerationInfo> newEntries = new List<SGenerationInfo>(generationInfo.Count - m_rawGenerationInfoCache.Count);
			for(int k = 0; k < newEntries.Capacity; ++k) {
				newEntries.Add(new SGenerationInfo());
			}
			m_rawGenerationInfoCache.AddRange(newEntries);
		}
		else if (m_rawGenerationInfoCache.Count > generationInfo.Count) {
			m_rawGenerationInfoCache.RemoveRange(generationInfo.Count - 1, m_rawGenerationInfoCache.Count - generationInfo.Count);
		}

		for (int j = 0; j < m_rawGenerationInfoCache.Count; ++j) {
			if(m_rawGenerationInfoCache[j] == null) {
				m_rawGenerationInfoCache[j] = new SGenerationInfo {
					Section = generationInfo[j].Section,
					Info = new TrackSectionMesh.VertexGenerationInfo(generationInfo[j].Info),
					LeftNeighbour = generationInfo[j].LeftNeighbour,
					RightNeighbour = generationInfo[j].RightNeighbour
				};
			}
			else {
				m_rawGenerationInfoCache[j].Section = generationInfo[j].Section;
				if (m_rawGenerationInfoCache[j].Info != null) {
					m_rawGenerationInfoCache[j].Info.CopyFrom(generationInfo[j].Info);
				}
				else {
					m_rawGenerationInfoCache[j].Info = new TrackSectionMesh.VertexGenerationInfo(generationInfo[j].Info);
				}
				
				m_rawGenerationInfoCache[j].LeftNeighbour = generationInfo[j].LeftNeighbour;
				m_rawGenerationInfoCache[j].RightNeighbour = generationInfo[j].RightNeighbour;
			}
		}

		// Walks maxCount entries from startIndex and wraps to 0 at the end; with 100 vertices,
		// start 95 and maxCount 10 it visits 95 to 99 and then 0 to 4.
		for(int i = startIndex, counter = 0; i < generationInfo.Count && counter < maxCount; ++i, ++counter) {
			SGenerationInfo smoothedVertex = m_rawGenerationInfoCache[i];
			TrackSectionMesh.VertexGenerationInfo vertexInfo = smoothedVertex.Info;
			// Silent vertices are left to the bounds pass below, which interpolates them from
			// their neighbours.
			if(vertexInfo.Silent) {
				continue;
			}

			// On open splines the depth shrinks near each end to the number of vertices left on
			// that side: with depth 16, vertex 3 uses 3 and the end vertices use 0 and are
			// skipped.
			float effectiveDepth = smoothDepth;
			if(!TrackSpline.Loop) {
				if(i < smoothDepth || generationInfo.Count - 1 - i < smoothDepth) {
					if(i < smoothDepth) {
						effectiveDepth = i;
					}
					else if (generationInfo.Count - 1 - i < smoothDepth) {
						effectiveDepth = generationInfo.Count - 1 - i;
					}
				}
			}
			if(effectiveDepth == 0f) {
				continue;
			}

			// The depth doubles as a distance scale. Each neighbour's coefficient is |weight -
			// distance walked along the chain| / weight, so with weight 16 a neighbour reached
			// after 4 units counts 0.75, one at 16 counts 0, and one at 20 counts 0.25.
			float weight = effectiveDepth;

			Vector3 normal = vertexInfo.Normal;
			float yOffset = vertexInfo.YOffset;
			float width = vertexInfo.Width;
			Vector3 newNormal = vertexInfo.Normal;
			float newYOffset = vertexInfo.YOffset;
			float newWidth = vertexInfo.Width;
			// Starts at 1 for the vertex's own contribution.
			float totalCoefs = 1f;
			float totalCurvature = vertexInfo.CurvatureAngle;
			float totalCurvatureCoefs = 1f;
			float leftDistance = 0f;
			float rightDistance = 0f;
			SGenerationInfo farthestLeft = smoothedVertex;
			SGenerationInfo farthestRight = smoothedVertex;
			// Takes up to depth - 1 steps on each side, so 15 per side for depth 16. A side stops
			// adding once its chain reaches a null neighbour.
			for (int j = 1; j < effectiveDepth; ++j) {
				SGenerationInfo left = farthestLeft.LeftNeighbour;
				// LeftNeighbour is null at the open ends of a track. In that case this side adds
				// nothing and farthestLeft stays where it is.
				if (left != null && farthestLeft != null) {
					leftDistance += Vector3.Distance(farthestLeft.Info.Position, left.Info.Position);
					float coef = Mathf.Abs(weight - leftDistance) / weight;
					newNormal += left.Info.Normal * coef;
					newYOffset += left.Info.YOffset * coef;
					newWidth += left.Info.Width * coef;
					totalCoefs += coef;

					totalCurvature += left.Info.CurvatureAngle * coef;
					totalCurvatureCoefs += coef;
					farthestLeft = left;
				}

				SGenerationInfo right = farthestRight.RightNeighbour;
				if (right != null && farthestRight != null) {
					rightDistance += Vector3.Distance(farthestRight.Info.Position, right.Info.Position);
					float coef = Mathf.Abs(weight - rightDistance) / weight;
					newNormal += right.Info.Normal * coef;
					newYOffset += right.Info.YOffset * coef;
					newWidth += right.Info.Width * coef;
					totalCoefs += coef;
					
					totalCurvature += right.Info.CurvatureAngle * coef;
					totalCurvatureCoefs += coef;
					farthestRight = right;
				}
			}
			// After averaging, the normal is projected onto the plane perpendicular to the
			// direction, so the averaged normal keeps the road flat across its travel direction.
			normal = newNormal / totalCoefs;
			yOffset = newYOffset / totalCoefs;
			width = newWidth / totalCoefs;
			normal = Vector3.ProjectOnPlane(normal, vertexInfo.Direction);

			float curvature = totalCurvature / totalCurvatureCoefs;
			if (Mathf.Abs(curvature) < 0.1f) {
				curvature = 0f;
			}

			// Results go into the live list. Time, position, direction and curvature stay as they
			// were; the normal is normalized, and the offset is zeroed unless twist offset is
			// enabled.
			generationInfo[i].Info.Setup(vertexInfo.Time, 
										vertexInfo.Position, 
										vertexInfo.Direction, 
										normal.normalized,
										vertexInfo.CurvatureAngle, 
										width,
										m_applyTwistOffset ? yOffset : 0f,
										SamplingRatio,
										vertexInfo.CurvatureSmoothCurve,
										vertexInfo.Silent,
										false);


			// Wraps to the start when the window runs past the end of the list.
			if (i == generationInfo.Count - 1 && counter < maxCount) {
				i = -1;
			}
		}

		// Fix chunk's bounds
		for (int i = startIndex, counter = 0; i < generationInfo.Count && counter < maxCount; ++i, ++counter) {
			SGenerationInfo smoothedVertex = m_rawGenerationInfoCache[i];
			TrackSectionMesh.VertexGenerationInfo vertexInfo = smoothedVertex.Info;
			// Silent vertices take their values from the nearest non-silent neighbours, blended by
			// the fraction of the neighbour-to-neighbour distance: with the neighbours 4 apart and
			// the vertex 1 from the left, the weight is 0.25. The normal is slerped and the other
			// values are lerped.
			if (!vertexInfo.Silent) {
				continue;
			}

			float weight = (Vector3.Distance(smoothedVertex.LeftNeighbour.Info.Position, vertexInfo.Position)
			               / Vector3.Distance(smoothedVertex.LeftNeighbour.Info.Position, smoothedVertex.RightNeighbour.Info.Position));

			Vector3 normal = Vector3.Slerp(smoothedVertex.LeftNeighbour.Info.Normal, smoothedVertex.RightNeighbour.Info.Normal, weight);
			float yOffset = Mathf.Lerp(smoothedVertex.LeftNeighbour.Info.YOffset, smoothedVertex.RightNeighbour.Info.YOffset, weight);
			float width = Mathf.Lerp(smoothedVertex.LeftNeighbour.Info.Width, smoothedVertex.RightNeighbour.Info.Width, weight);
			float curvature = Mathf.Lerp(smoothedVertex.LeftNeighbour.Info.CurvatureAngle, smoothedVertex.RightNeighbour.Info.CurvatureAngle, weight);

			generationInfo[i].Info.Setup(vertexInfo.Time,
										vertexInfo.Position,
										vertexInfo.Direction,
										normal.normalized,
										vertexInfo.CurvatureAngle, 
										width,
										m_applyTwistOffset ? yOffset : 0f,
										SamplingRatio,
										vertexInfo.CurvatureSmoothCurve,
										vertexInfo.Silent,
										false);

		}
	}

	//----------------------------------------------------------------------------

	private void SetGenerationInfoNeighbours(int index) {
		// Links the entry to the nearest non-silent vertex on each side, wrapping around on
		// looping splines; on an open spline the first and last entries get a null left or right
		// link. With 10 entries on a loop, index 0 looks left at 9, and if 9 is silent, at 8.
		SGenerationInfo leftNeighbour = null;
		SGenerationInfo rightNeighbour = null;
		if (index > 0 || TrackSpline.Loop) {
			leftNeighbour = (index > 0) ? m_generationInfoCache[index - 1] : m_generationInfoCache[m_generationInfoCache.Count + index - 1];
			int offset = 1;
			while (leftNeighbour.Info.Silent == true) {
				leftNeighbour = (index - 1 - offset >= 0) ? m_generationInfoCache[index - 1 - offset] : m_generationInfoCache[m_generationInfoCache.Count + index - 1 - offset];
				++offset;
			}
		}
		if (index < m_generationInfoCache.Count - 1 || TrackSpline.Loop) {
			rightNeighbour = (index < m_generationInfoCache.Count - 1) ? m_generationInfoCache[index + 1] : m_generationInfoCache[index + 1 - m_generationInfoCache.Count];
			int offset = 1;
			while (rightNeighbour.Info.Silent == true) {
				rightNeighbour = (index + 1 + offset < m_generationInfoCache.Count) ? m_generationInfoCache[index + 1 + offset] : m_generationInfoCache[index + 1 + offset - m_generationInfoCache.Count];
				++offset;
			}
		}

		m_generationInfoCache[index].LeftNeighbour = leftNeighbour;
		m_generationInfoCache[index].RightNeighbour = rightNeighbour;

		// Also writes the reverse links, so the neighbours point back at this entry.
		if(leftNeighbour != null) {
			leftNeighbour.RightNeighbour = m_generationInfoCache[index];
		}

		if(rightNeighbour != null) {
			rightNeighbour.LeftNeighbour = m_generationInfoCache[index];
		}
	}

	//----------------------------------------------------------------------------

	private void ProcessTrackNormals(List<TrackSection> sections) {
		int numVertexInTrack = 0;
		// Works out which part of the flattened vertex list belongs to the requested sections.
		// With 20 vertices per section and sections 2 and 3 requested, the start is 40 and the
		// count 40. If the start section is never found, verticesTotal stays -1, and
		// SmoothTrackNormals then treats it as the whole list.
		int trackStart = (sections.Count > 0 ? sections[0].SectionIndex : 0);
		int trackEnd = (sections.Count > 0 ? sections[sections.Count - 1].SectionIndex : 0);
		int verticesStartIndex = 0;
		int verticesTotal = -1;
		for (int i = 0; i < m_trackSections.Count; ++i) {
			TrackSection section = m_trackSections[i];

			if (sections.Count > 0 && section.SectionIndex == trackStart) {
				// Captured before adding this section's own count, so it is the index of the
				// section's first vertex.
				verticesStartIndex = numVertexInTrack;
				verticesTotal = 0;
			}
			
			if(section.RawVerticesGenerationInfo != null) {
				numVertexInTrack += section.RawVerticesGenerationInfo.Count;
			}

			if(sections.Count > 0 && section.SectionIndex >= trackStart && section.SectionIndex <= trackEnd) {
				verticesTotal += section.RawVerticesGenerationInfo.Count; // supposedly pre-computation has been done
			}
		}

		// Resize cache
		if(m_generationInfoCache.Count < numVertexInTrack) {
			List<SGenerationInfo> newEntries = new List<SGenerationInfo>(numVertexInTrack - m_generationInfoCache.Count);
			for (int i = 0; i < newEntries.Capacity; ++i) {
				newEntries.Add(new SGenerationInfo());
			}
			m_generationInfoCache.AddRange(newEntries);
		}
		else if (m_generationInfoCache.Count > numVertexInTrack) {
			m_generationInfoCache.RemoveRange(numVertexInTrack - 1, m_generationInfoCache.Count - numVertexInTrack);
		}

		// Copies every section's raw vertex data into the cache in section order. Existing nodes
		// and Info objects are reused in place to limit allocations.
		int currIndex = 0;
		for (int i = 0; i < m_trackSections.Count; ++i) {
			TrackSection section = m_trackSections[i];
			if (section.RawVerticesGenerationInfo != null) {
				for (int j = 0; j < section.RawVerticesGenerationInfo.Count; ++j) {
					if (m_generationInfoCache[currIndex] == null) {
						m_generationInfoCache[currIndex] = new SGenerationInfo {
							Section = section,
							Info = new TrackSectionMesh.VertexGenerationInfo(section.RawVerticesGenerationInfo[j])
						};
					}
					else {
						// experimental - less garbage
						m_generationInfoCache[currIndex].Section = section;
						if (m_generationInfoCache[currIndex].Info != null) {
							m_generationInfoCache[currIndex].Info.CopyFrom(section.RawVerticesGenerationInfo[j]);
						} else {
							m_generationInfoCache[currIndex].Info = new TrackSectionMesh.VertexGenerationInfo(section.RawVerticesGenerationInfo[j]);
						}
					}
					++currIndex;
				}
			}
		}
		// Every entry is linked, but only the requested window is smoothed; vertices outside it
		// keep their raw values.
		for(int i = 0; i < m_generationInfoCache.Count; ++i) {
			SetGenerationInfoNeighbours(i);
		}
		SmoothTrackNormals(ref m_generationInfoCache, 16, verticesStartIndex, verticesTotal);

		// Each section's vertex list is refilled from the cache, which is in section order, so a
		// section's list is cleared the first time one of its vertices appears. The Info objects
		// added are the cache's own, so a later ProcessTrackNormals that reuses these nodes writes
		// into them in place.
		TrackSection currentSection = null;
		for (int i = 0; i < m_generationInfoCache.Count; ++i) {
			SGenerationInfo info = m_generationInfoCache[i];
			if (currentSection != info.Section) {
				currentSection = info.Section;
				currentSection.VerticesGenerationInfo.Clear();
			}
			currentSection.VerticesGenerationInfo.Add(info.Info);
		}
	}
	
	//----------------------------------------------------------------------------

	private void SpawnExtremityLines() {
		// On looping splines the start line goes at distance 0, on open ones 10 units along the
		// first section, and only open splines get a finish line at the end of the last section.
		// StartCoroutine runs only up to the first yield before returning, so UpdateColliderSize
		// runs before placement is necessarily finished.
		m_startLine = GameObject.Instantiate(m_startLinePrefab) as TrackOrnament_ExtremityLine;
		StartCoroutine(m_startLine.ComputeTransformAtDistance(null, this, m_trackSections[0], TrackSpline.Loop ? 0f : 10f, TrackSectionMesh.ETrackSide.None, null));
		m_startLine.UpdateColliderSize();

		if (!TrackSpline.Loop) {
			m_finishLine = GameObject.Instantiate(m_finishLinePrefab) as TrackOrnament_ExtremityLine;
			StartCoroutine(m_finishLine.ComputeTransformAtTime(null, this, m_trackSections[m_trackSections.Count - 1], 1f, TrackSectionMesh.ETrackSide.None, null));
			m_finishLine.UpdateColliderSize();
		}
	}

	//----------------------------------------------------------------------------

	public void ClearProcedural() {
		// Children are collected first and then destroyed, so the transform hierarchy is not
		// changed while it is being walked. The list, the line references and the pending preview
		// requests are then cleared.
		List<GameObject> children = new List<GameObject>();
		foreach (Transform child in transform) {
			children.Add(child.gameObject);
		}

		children.ForEach(child => Destroy(child));

		if (m_trackSections != null) {
			m_trackSections.Clear();
			m_trackSections = null;
		}
		m_startLine = null;
		m_finishLine = null;

		ClearEditorPreviewRequests();
	}

	//----------------------------------------------------------------------------

	private void ClearInGameOnlyData() {
		// Removes in-game-only data from every section, destroys both lines and drops the modifier
		// save data. m_trackSections must be non-null.
		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].ClearInGameOnlyData();
		}
		if (m_startLine != null) {
			Destroy(m_startLine.gameObject);
		}
		if (m_finishLine != null) {
			Destroy(m_finishLine.gameObject);
		}

		m_startLine = null;
		m_finishLine = null;

		m_sectionsSaveData = null;
	}

	#endregion
	//////////////////////////////////////////////////////////////////////////
	#region Collisions

	//----------------------------------------------------------------------------

	public IEnumerator Intersects(Renderer geom) {
		// Tests one section per frame and stops at the first hit. Callers poll
		// IsComputingIntersection and then read LastIntersectResult.
		IsComputingIntersection = true;
		bool intersects = false;
		for(int i = 0; i < m_trackSections.Count; ++i) {
			if (m_trackSections[i].Intersects(geom)) {
				intersects = true;
				break;
			}
			yield return null;
		}
		LastIntersectResult = intersects;
		IsComputingIntersection = false;
	}

	//----------------------------------------------------------------------------

	public IEnumerator Intersects(BoxCollider[] col, TrackDecorator decorator) {
		// Tests each section's LOD 0 bounding mesh, running that test as a coroutine on the
		// decorator and waiting until it finishes before moving to the next section.
		IsComputingIntersection = true;
		bool intersects = false;
		for (int i = 0; i < m_trackSections.Count; ++i) {
			TrackSectionGeometry lod0 = m_trackSections[i].SectionMesh.LODs[0];
			decorator.StartCoroutine(lod0.IntersectsBoundingMesh(col));
			while(lod0.IsComputingIntersection) {
				yield return null;
			}
			if (lod0.LastBoundingMeshIntersects) {
				intersects = true;
				break;
			}
		}
		LastIntersectResult = intersects;
		IsComputingIntersection = false;
	}
	#endregion

	//////////////////////////////////////////////////////////////////////////
	#region Write Heightmap

	//----------------------------------------------------------------------------

	public void StartWriteToHeightmap(Heightmap heightmap) {
		// The heightmap is held only for this call, because WriteToHeightmap clears the reference
		// when done.
		m_heightmap = heightmap;
		WriteToHeightmap();
	}

	//----------------------------------------------------------------------------

	public void WriteToHeightmap() {
		// The write calls return at once; this state keeps IsGenerating true until
		// UpdateGeneration sees that no section is still writing.
		m_generationState = EGenerationState.WriteToHeightmap;

		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].WriteToHeightmap(ref m_heightmap, false, true);
		}

		m_heightmap = null;
	}

	#endregion

	//////////////////////////////////////////////////////////////////////////
	#region Procedural
	
	//----------------------------------------------------------------------------

	public void GetProceduralData(float t, Vector3 pos, ref TrackProceduralData.TrackData data) {
		// This and the other queries below read m_trackData, which holds data only once
		// ExtractProceduralData or ExtractProceduralData_Standalone has run.
		m_trackData.GetData(t, pos, false, ref data);
	}

	//----------------------------------------------------------------------------

	public void GetProceduralData(float trackDistance, float transversalRatio, ref TrackProceduralData.TrackData data) {
		m_trackData.GetData(trackDistance, transversalRatio, ref data);
	}
	
	//----------------------------------------------------------------------------

	public void GetProceduralData(float trackDistance, float trackCenterTransversalRatio, float areaWidth, float areaLength, ref List<TrackProceduralData.TrackData> data, ref int numLongitudinalSubdivisions, ref int numTransversalSubdivisions) {
		// Fills the caller's list and passes back, through the ref arguments, how many
		// subdivisions the sampled area has in each direction.
		m_trackData.GetData(trackDistance, trackCenterTransversalRatio, areaWidth, areaLength, ref data, ref numLongitudinalSubdivisions, ref numTransversalSubdivisions);
	}

	//----------------------------------------------------------------------------

	public void GetOffsetProceduralData(TrackProceduralData.TrackData inData, int indexOffset, float transversalRatio, ref TrackProceduralData.TrackData outData) {
		m_trackData.GetOffsetData(inData, indexOffset, transversalRatio, ref outData);
	}
	
	//----------------------------------------------------------------------------

	public void GetProceduralCenterData_Time(float t, ref TrackProceduralData.TrackData data) {
		m_trackData.GetCenterData_Time(t, ref data);
	}
	
	//----------------------------------------------------------------------------

	public void GetProceduralCenterData_Distance(float dist, ref TrackProceduralData.TrackData data) {
		m_trackData.GetCenterData_Distance(dist, ref data);
	}

	//----------------------------------------------------------------------------

	public void GetProceduralBorderData_Time(float t, TrackSectionMesh.ETrackSide borderSide, ref TrackProceduralData.TrackData data) {
		m_trackData.GetBorderData_Time(t, borderSide, ref data);
	}

	//----------------------------------------------------------------------------

	public void GetProceduralBorderData_Distance(float dist, TrackSectionMesh.ETrackSide borderSide, ref TrackProceduralData.TrackData data) {
		m_trackData.GetBorderData_Distance(dist, borderSide, ref data);
	}

	//----------------------------------------------------------------------------

	public float GetDistanceAtTime(float t) {
		// Converts a spline time into a distance along the track using the extracted data.
		return m_trackData.GetDistanceAtTime(t);
	}

	//----------------------------------------------------------------------------

	#endregion
	//////////////////////////////////////////////////////////////////////////
	#region Solids

	//----------------------------------------------------------------------------

	public void GetSectionSaveData(out SectionSaveData[] sectionData) {
		// Hands out the live array, or null when there is no modifier data.
		sectionData = m_sectionsSaveData;
	}

	//----------------------------------------------------------------------------

	public void ClearModifierSaveData() {
		// Clears each entry and then drops the array, so the next RegisterModifierSaveData builds
		// a new one sized to the current sections.
		if (m_sectionsSaveData != null) {
			for(int i = 0; i < m_sectionsSaveData.Length; ++i) {
				m_sectionsSaveData[i].m_modifiers = null;
			}
			m_sectionsSaveData = null;
		}
	}

	//----------------------------------------------------------------------------

	public void ClearModifierSaveData(int sectionIndex) {
		// sectionIndex must lie within the array; nothing happens when there is no save data.
		if (m_sectionsSaveData != null) {
			m_sectionsSaveData[sectionIndex].m_modifiers = null;
		}
	}

	//----------------------------------------------------------------------------

	public void RegisterModifierSaveData(int sectionIndex, TrackModifier.ModifierSaveData[] modifierData) {
		// On first use this creates one entry per section that exists at that moment; with 4
		// sections the entries are 0 to 3, and sections added later have no entry.
		if (m_sectionsSaveData == null) {
			m_sectionsSaveData = new SectionSaveData[m_trackSections.Count];
			for (int i = 0; i < m_sectionsSaveData.Length; ++i) {
				m_sectionsSaveData[i] = new SectionSaveData {
					m_sectionIndex = i
				};
			}
		}
		m_sectionsSaveData[sectionIndex].m_modifiers = modifierData;
	}

	//----------------------------------------------------------------------------

	public void ApplyModifiers(TrackProceduralData.TrackData trackData, ShipBehavior ship, int sectionIndex) {
		// No bounds check: sectionIndex must be a valid position in the section list.
		m_trackSections[sectionIndex].ApplyModifiers(trackData, ship);
	}

	//----------------------------------------------------------------------------

	public void InvalidateModifiersTracking() {
		// Passes the call to every section.
		for(int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].InvalidateModifiersTracking();
		}
	}
	
	//----------------------------------------------------------------------------

	public void CleanupModifiersTracking() {
		// Passes the call to every section; m_trackSections must be non-null.
		for (int i = 0; i < m_trackSections.Count; ++i) {
			m_trackSections[i].CleanupModifiersTracking();
		}
	}
	#endregion
}
