/*
 * Base for rules that choose where ornaments go along a run of track sections and then place them.
 * A subclass overrides ComputeSpawnInfo to fill a list of SSpawnInfo entries, usually through
 * AddSpawnInfo. SpawnOrnaments is a coroutine: it caps that list, instantiates a random prefab for
 * each entry and starts the ornament's own transform coroutine on the decorator. It then waits for
 * that coroutine and keeps or destroys the ornament depending on whether it found a valid
 * position. IsSpawning is set on entry and cleared at the end so callers can poll it, and
 * NumSpawned then holds how many were kept.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public abstract class ITrackOrnamentSpawningRule : MonoBehaviour {
	
	public struct SSpawnInfo
	{
		public enum ELocationType
		{
			TimeBased,
			DistanceBased
		}
		
		public TrackSection 		m_section;
		public ELocationType		m_locationType;			/// The type of the location specification above.
		/// <summary>
		/// As the shown rules use it, a TimeBased value is a fraction 0–1 of the section and a
		/// DistanceBased value is a distance into the section, measured against its mesh length.
		/// </summary>
		public float				m_spawnValue;			/// Where the ornament was requested to be put.
		public TrackSectionMesh.ETrackSide			m_trackSide;
	}
	
	/// <summary>
	/// Written only when SpawnOrnaments finishes, so it reflects the last completed run.
	/// </summary>
	public int NumSpawned { get; private set; }
	public bool IsSpawning { get; set; }
	public Track Track { protected get; set; }

	public virtual bool GetNextSpawn(ref SSpawnInfo spawnInfo)
	{
		return false;
	}
	
	public virtual void Reset()
	{
		
	}

	/// <summary>
	/// The base version adds nothing, so a rule that does not override it spawns nothing.
	/// </summary>
	public virtual void ComputeSpawnInfo(ref List<SSpawnInfo> spawnInfo, List<TrackSection> sections, bool skipIfNoBorder)
    {

	}
	
	public IEnumerator SpawnOrnaments(TrackDecorator decorator, Track track, List<ITrackOrnament> ornaments, List<ITrackOrnament> leftSideOrnaments, List<ITrackOrnament> rightSideOrnaments, List<TrackSection> sections,
	                                  EnvironmentManager environmentManager, bool skipIfNoBorder, int maxNumber, List<ITrackOrnament> spawnedOrnaments)
	{
		IsSpawning = true;
		int numSpawned = 0;
		
		// get where they should spawn
		List<SSpawnInfo> spawnInfoList = new List<SSpawnInfo>();
		ComputeSpawnInfo(ref spawnInfoList, sections, skipIfNoBorder);

        // cap to max number
        if (maxNumber >= 0 && spawnInfoList.Count > maxNumber)
        {
            spawnInfoList.RemoveRange(maxNumber, spawnInfoList.Count - maxNumber);
        }

		for (int i = 0; i < spawnInfoList.Count; i++)
		{
			SSpawnInfo spawnInfo = spawnInfoList[i];

			// spawn ornament
			List<ITrackOrnament> candidateOrnaments = ornaments;
            // A side-specific list replaces the shared one only when it has entries; otherwise the
            // shared list is used. Whichever list is chosen must be non-empty, or indexing it
            // below throws.
            if (leftSideOrnaments.Count > 0 && spawnInfo.m_trackSide == TrackSectionMesh.ETrackSide.Left)
			{
				candidateOrnaments = leftSideOrnaments;
			}
            if (rightSideOrnaments.Count > 0 && spawnInfo.m_trackSide == TrackSectionMesh.ETrackSide.Right)
            {
                candidateOrnaments = rightSideOrnaments;
			}

			// The integer Random.Range excludes its upper bound, so every index in the list can be
			// picked.
			ITrackOrnament prefab = candidateOrnaments[Random.Range(0, candidateOrnaments.Count)];
			ITrackOrnament newOrnament = GameObject.Instantiate(prefab) as ITrackOrnament;
			// The ornament stays inactive until its position is validated, so a rejected one is
			// never shown.
			newOrnament.gameObject.SetActive(false);
			newOrnament.transform.parent = decorator.transform;
			newOrnament.PrefabPath = prefab.name;
			bool validPos = false;
			if (spawnInfo.m_locationType == SSpawnInfo.ELocationType.DistanceBased)
			{
				// Started on the decorator's MonoBehaviour; this coroutine then polls
				// IsComputingTransform once per frame until the placement finishes.
				decorator.StartCoroutine(newOrnament.ComputeTransformAtDistance(decorator, track, spawnInfo.m_section, spawnInfo.m_spawnValue, spawnInfo.m_trackSide, environmentManager));

                while (newOrnament.IsComputingTransform())
                {
                    yield return null;
                }
                validPos = newOrnament.HasValidPosition();
                // A failed placement is destroyed and does not count toward the spawned total.
                if (!validPos)
                {
                    GameObject.Destroy(newOrnament.gameObject);
                }
                else
                {
                    newOrnament.gameObject.SetActive(true);

                    spawnedOrnaments.Add(newOrnament);
                    numSpawned++;
                }
            }
            else
			{
				decorator.StartCoroutine(newOrnament.ComputeTransformAtTime(decorator, track, spawnInfo.m_section, spawnInfo.m_spawnValue, spawnInfo.m_trackSide, environmentManager));

                while (newOrnament.IsComputingTransform())
                {
                    yield return null;
                }
                validPos = newOrnament.HasValidPosition();
                if (!validPos)
                {
                    GameObject.Destroy(newOrnament.gameObject);
                }
                else
                {
                    newOrnament.gameObject.SetActive(true);

                    spawnedOrnaments.Add(newOrnament);
                    numSpawned++;
                }
            }
		}
		
		// Counts only the ornaments that were kept, not the entries that were requested.
		NumSpawned = numSpawned;
		IsSpawning = false;
	}

    /// <summary>
    /// With skipIfNoBorder, an entry is dropped when the requested side has no border; for example,
    /// Left with a null SectionLeftBorder adds nothing. &amp;&amp; binds tighter than ||, so each
    /// side checks only its own border.
    /// </summary>
    protected void AddSpawnInfo(ref List<SSpawnInfo> spawnInfo, TrackSection section, SSpawnInfo.ELocationType locationType, float spawnValue, TrackSectionMesh.ETrackSide trackSide, bool skipIfNoBorder)
    {
        if (skipIfNoBorder)
        {
            if (trackSide == TrackSectionMesh.ETrackSide.Left && section.SectionLeftBorder == null || trackSide == TrackSectionMesh.ETrackSide.Right && section.SectionRightBorder == null)
            {
                return;
            }
        }

        SSpawnInfo newSpawnInfo = new SSpawnInfo();
        newSpawnInfo.m_section = section;
        newSpawnInfo.m_locationType = locationType;
        newSpawnInfo.m_spawnValue = spawnValue;
        newSpawnInfo.m_trackSide = trackSide;

        spawnInfo.Add(newSpawnInfo);
    }

    protected int m_currentSection;
}
