/*
 * Keeps the terrain, terrain objects and track ornaments around an edited track in step with it
 * through one long coroutine. Setup takes the generators from the environment manager and starts
 * Decorate. Decorate polls the track's sections and, whenever any section is marked changed,
 * rebuilds the shared track heightmap and feeds it through terrain generation, object placement,
 * procedural extraction and ornament decoration, each gated by a pass bit. FinalizeDecoration asks
 * the loop to stop after its next clean check and may queue extra passes that run straight
 * afterwards. StopDecoration aborts everything and marks the cached sections dirty.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TrackEditorDecorator : MonoBehaviour
{
	/// <summary>
	/// Bit flags combined in an int: TrackOrnaments is both ornament bits (4|8), All is all four
	/// bits, and AllForSave is Terrain|TerrainObjects|TrackOrnaments_Heavy (1|2|8).
	/// </summary>
	public enum EDecorationPass
	{
		Terrain = 1,
		TerrainObjects = 2,
		TrackOrnaments_Light = 4,
		TrackOrnaments_Heavy = 8,
		TrackOrnaments = 0xC,
		All = 0xF,
		AllForSave = 0xB
	}

	private IEnumerator m_decorationCoroutine;

	private Track m_track;

	private EnvironmentManager m_environmentManager;

	private Heightmap m_trackHeightmap;

	private TerrainGenerator m_terrainGenerator;

	private TerrainDecorator m_terrainDecorator;

	private TrackDecorator m_trackDecorator;

	/// <summary>
	/// Set by FinalizeDecoration; Decorate honours it only on an iteration with no changed sections
	/// and clears it when the loop exits.
	/// </summary>
	private bool m_requestStopDecorate;

	/// <summary>
	/// Decides whether the loop's exit calls EndGenerate on the terrain generator and the terrain
	/// decorator.
	/// </summary>
	private bool m_finalizeOnStop;

	private bool m_suspended;

	private bool m_deepYieldDecorate;

	private int m_decorationPasses;

	/// <summary>
	/// Passes to run once the current run stops; Decorate restarts with them as an immediate
	/// finalization.
	/// </summary>
	private int m_finalizationPasses;

	/// <summary>
	/// The sections the heightmap was last built from; StopDecoration marks these dirty so the next
	/// run rebuilds.
	/// </summary>
	private List<TrackSection> m_trackSections = new List<TrackSection>(20);

	private bool m_extractProcedural;

	private Coroutine m_extractProceduralCoroutine;

	private float m_finalizationProgress;

	public bool HasTrackChangedSinceLastPlay { get; set; }

	public bool IsDecorating { get; set; }

	public float FinalizationProgress
	{
		get
		{
			return m_finalizationProgress;
		}
	}

	public int DecorationPasses
	{
		set
		{
			// A new pass set stops the running coroutine first; if the track changed since last
			// play, every section is marked dirty so the next run writes the heightmap again for
			// the new passes.
			if (m_decorationPasses != value)
			{
				StopDecoration();
				m_decorationPasses = value;
				if (HasTrackChangedSinceLastPlay && m_track != null && m_track.Sections != null)
				{
					for (int i = 0; i < m_track.Sections.Count; i++)
					{
						m_track.Sections[i].HasHeightmapChanged = true;
					}
				}
			}
		}
	}

	private void OnDestroy()
	{
		StopDecoration();
	}

	public void Setup(Track track, EnvironmentManager environmentManager, TrackDecorator trackDecorator, int decorationPasses)
	{
		m_track = track;
		m_environmentManager = environmentManager;
		m_terrainGenerator = environmentManager.TerrainGenerator;
		m_terrainDecorator = environmentManager.TerrainDecorator;
		m_trackHeightmap = environmentManager.TrackHeightmap;
		m_trackDecorator = trackDecorator;
		// Decoration starts only when all four collaborators exist.
		if (!(m_track == null) && !(m_terrainGenerator == null) && !(m_terrainDecorator == null) && !(m_trackDecorator == null))
		{
			StartDecoration(decorationPasses);
		}
	}

	public void StartDecoration(int decorationPasses)
	{
		// A running decoration with the same passes is left alone; a different set restarts it.
		if (m_decorationCoroutine != null && decorationPasses != m_decorationPasses)
		{
			StopDecoration();
		}
		if (m_decorationCoroutine == null)
		{
			DecorationPasses = decorationPasses;
			m_requestStopDecorate = false;
			m_decorationCoroutine = Decorate(m_track);
			StartCoroutine(m_decorationCoroutine);
			m_suspended = false;
		}
	}

	public void StopDecoration()
	{
		if (m_decorationCoroutine != null)
		{
			// StopAllCoroutines also ends the terrain decorator's BeginGenerate and any extraction
			// started from this behaviour, so the generators are terminated and their continuous
			// and deep-yield modes reset here.
			StopAllCoroutines();
			m_decorationCoroutine = null;
			m_extractProceduralCoroutine = null;
			m_terrainGenerator.TerminateGeneration();
			m_terrainDecorator.TerminateDecoration();
			m_trackDecorator.TerminateDecoration();
			m_terrainGenerator.Continuous = false;
			m_terrainGenerator.DeepYield = false;
			m_terrainDecorator.Continuous = false;
			m_terrainDecorator.DeepYield = false;
			m_trackDecorator.DeepYield = false;
			IsDecorating = false;
			for (int i = 0; i < m_trackSections.Count; i++)
			{
				m_trackSections[i].HasHeightmapChanged = true;
			}
		}
	}

	public void FinalizeDecoration(bool extractProcedural, bool enableObjects, bool immediate, int decorationPasses)
	{
		if (m_requestStopDecorate)
		{
			return;
		}
		// Set before a restart: the restarted run can reach the extraction before this returns, and an
		// extraction stopped half way leaves the track's data with only its first sections.
		m_extractProcedural = extractProcedural;
		m_finalizationPasses = 0;
		if (!immediate)
		{
			// Example: running passes 3 (terrain and objects) and requested 15 leave 12 missing,
			// so the ornament passes run after this run stops.
			int runningPasses = m_decorationPasses;
			int missingPasses = decorationPasses & ~m_decorationPasses;
			m_finalizationPasses = ((runningPasses != missingPasses) ? missingPasses : 0);
		}
		else if (m_decorationPasses != decorationPasses)
		{
			// In immediate mode a different pass set restarts the run at once instead of being
			// queued.
			DecorationPasses = decorationPasses;
			StopDecoration();
			StartDecoration(decorationPasses);
		}
		if (m_decorationCoroutine != null)
		{
			m_requestStopDecorate = true;
			m_finalizeOnStop = enableObjects;
			// When extraction is no longer wanted, a running extraction is cut off and the track's
			// flag cleared, so the loop's wait on IsExtracting ends.
			if (!m_extractProcedural && m_extractProceduralCoroutine != null)
			{
				StopCoroutine(m_extractProceduralCoroutine);
				m_extractProceduralCoroutine = null;
				m_track.IsExtracting = false;
			}
		}
		m_deepYieldDecorate = !immediate;
	}

	public void SuspendDecoration()
	{
		// ResumeDecoration later restarts with the last pass set.
		StopDecoration();
		m_suspended = true;
	}

	public void ResumeDecoration()
	{
		m_suspended = false;
		StartDecoration(m_decorationPasses);
	}

	public IEnumerator Decorate(Track track)
	{
		// Progress bands depend on ornaments. Without them: heightmap 0-0.3, terrain 0.3-0.6,
		// objects 0.6-0.9, then 1 at the end. With them: heightmap adds nothing, terrain 0-0.2,
		// objects 0.2-0.3, extraction 0.3-0.4, ornaments 0.4-1.
		float heightmapProgressRatio = (((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) <= 0) ? 0.3f : 0f);
		float terrainProgressRatio = (((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) <= 0) ? 0.6f : 0.2f);
		float terrainObjectsProgressRatio = (((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) <= 0) ? 0.9f : 0.3f);
		float extractProceduralProgressRatio = 0.4f;
		float trackOrnamentsProgressRatio = 1f;
		m_finalizationProgress = 0f;
		IsDecorating = true;
		if ((m_decorationPasses & (int)EDecorationPass.Terrain) > 0)
		{
			m_terrainGenerator.Continuous = true;
			m_terrainGenerator.DeepYield = true;
			m_terrainGenerator.BeginGenerate();
		}
		if ((m_decorationPasses & (int)EDecorationPass.TerrainObjects) > 0)
		{
			m_terrainDecorator.Continuous = true;
			m_terrainDecorator.DeepYield = true;
			StartCoroutine(m_terrainDecorator.BeginGenerate());
			// The loop waits for the terrain decorator's setup before it polls sections.
			while (!m_terrainDecorator.IsBeginGenerateDone)
			{
				yield return null;
			}
		}
		if ((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) > 0)
		{
			m_trackDecorator.DeepYield = true;
		}
		while (true)
		{
			// While suspended, each iteration first waits a second, then goes on to the section
			// check.
			if (m_suspended)
			{
				yield return new WaitForSeconds(1f);
			}
			// With no sections yet it waits a frame and looks again.
			if (m_track.Sections == null)
			{
				yield return null;
				continue;
			}
			bool hasTrackChanged = false;
			for (int i = 0; i < m_track.Sections.Count; i++)
			{
				TrackSection trackSection = m_track.Sections[i];
				if (trackSection.HasHeightmapChanged)
				{
					hasTrackChanged = true;
					break;
				}
			}
			// One changed section causes every section to be rewritten, because the heightmap is
			// cleared and rebuilt from all of them.
			if (hasTrackChanged)
			{
				HasTrackChangedSinceLastPlay = true;
				m_trackSections.Clear();
				m_trackSections.AddRange(m_track.Sections);
				m_trackHeightmap.Clear();
				for (int i = 0; i < m_trackSections.Count; i++)
				{
					TrackSection trackSection = m_trackSections[i];
					trackSection.WriteToHeightmap(ref m_trackHeightmap, !m_requestStopDecorate, false);
					// Writing can span several frames; the loop yields until WritingHeightmap
					// clears before it moves to the next section.
					while (trackSection.WritingHeightmap)
					{
						yield return null;
					}
					trackSection.HasHeightmapChanged = false;
					// Each section adds an equal share of the heightmap band; with 4 sections and
					// ratio 0.3, each adds 0.075.
					m_finalizationProgress += heightmapProgressRatio / m_trackSections.Count;
				}
				m_finalizationProgress = heightmapProgressRatio;
				if ((m_decorationPasses & (int)EDecorationPass.Terrain) > 0)
				{
					m_terrainGenerator.StartGenerate(m_trackHeightmap);
					while (m_terrainGenerator.IsGenerating())
					{
						m_finalizationProgress = heightmapProgressRatio + (terrainProgressRatio - heightmapProgressRatio) * m_terrainGenerator.GenerationProgress;
						yield return null;
					}
				}
				m_finalizationProgress = terrainProgressRatio;
				if ((m_decorationPasses & (int)EDecorationPass.TerrainObjects) > 0)
				{
					m_terrainDecorator.StartDecorate(m_trackHeightmap);
					while (m_terrainDecorator.IsDecorating())
					{
						m_finalizationProgress = terrainProgressRatio + (terrainObjectsProgressRatio - terrainProgressRatio) * m_terrainDecorator.DecorationProgress;
						yield return null;
					}
				}
				m_finalizationProgress = terrainObjectsProgressRatio;
				if ((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) > 0)
				{
					if (m_extractProcedural)
					{
						// Extraction runs as a coroutine on this behaviour, so StopDecoration or
						// FinalizeDecoration can stop it.
						m_extractProceduralCoroutine = StartCoroutine(m_track.ExtractProceduralData_Standalone(m_trackSections));
						while (m_track.IsExtracting)
						{
							m_finalizationProgress = terrainObjectsProgressRatio + (extractProceduralProgressRatio - terrainObjectsProgressRatio) * m_track.ExtractProceduralProgress;
							yield return null;
						}
						m_extractProceduralCoroutine = null;
					}
					m_finalizationProgress = extractProceduralProgressRatio;
					// Ornaments wait until the track has finished generating.
					while (m_track.IsGenerating())
					{
						yield return null;
					}
					m_trackDecorator.Clear();
					// The editor's pass bits are mapped onto the track decorator's own light and
					// heavy flags.
					m_trackDecorator.StartDecorate(m_track, m_environmentManager, (((m_decorationPasses & (int)EDecorationPass.TrackOrnaments_Light) > 0) ? (int)TrackDecorator.EDecorationPass.LightOrnaments : 0) | (((m_decorationPasses & (int)EDecorationPass.TrackOrnaments_Heavy) > 0) ? (int)TrackDecorator.EDecorationPass.HeavyOrnaments : 0), false, null);
					while (m_trackDecorator.IsDecorating)
					{
						m_finalizationProgress = extractProceduralProgressRatio + (trackOrnamentsProgressRatio - extractProceduralProgressRatio) * m_trackDecorator.DecorationProgress;
						yield return null;
					}
					m_finalizationProgress = trackOrnamentsProgressRatio;
				}
				// After a rebuild the sections are checked again without the one-second wait, so
				// edits made during the rebuild are picked up at once; a stop request is honoured
				// only when no section is dirty.
				continue;
			}
			if (m_requestStopDecorate)
			{
				m_requestStopDecorate = false;
				break;
			}
			yield return new WaitForSeconds(1f);
		}
		if ((m_decorationPasses & (int)EDecorationPass.Terrain) > 0)
		{
			// EndGenerate runs only when the finalizer asked for it; the continuous and deep-yield
			// modes are switched off either way.
			if (m_finalizeOnStop)
			{
				m_terrainGenerator.EndGenerate(false);
			}
			m_terrainGenerator.Continuous = false;
			m_terrainGenerator.DeepYield = false;
		}
		if ((m_decorationPasses & (int)EDecorationPass.TerrainObjects) > 0)
		{
			if (m_finalizeOnStop)
			{
				m_terrainDecorator.EndGenerate(false);
			}
			m_terrainDecorator.Continuous = false;
			m_terrainDecorator.DeepYield = false;
		}
		if ((m_decorationPasses & (int)EDecorationPass.TrackOrnaments) > 0)
		{
			m_trackDecorator.DeepYield = false;
		}
		// Clearing the handle first lets StartDecoration begin a new run instead of seeing this
		// one as still running; the stop flag was cleared on loop exit, so FinalizeDecoration is
		// not ignored.
		m_decorationCoroutine = null;
		m_finalizationProgress = 1f;
		IsDecorating = false;
		if (m_finalizationPasses != 0)
		{
			StartDecoration(m_finalizationPasses);
			// The chained run is told to stop after its first clean check, with objects enabled.
			FinalizeDecoration(false, true, true, m_finalizationPasses);
		}
	}

	public void ShowTrackOrnaments(bool show)
	{
		if (m_trackDecorator != null)
		{
			m_trackDecorator.ShowOrnaments(show);
		}
	}
}
