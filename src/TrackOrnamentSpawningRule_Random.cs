/*
 * Adds m_numOccurrences time-based entries, each at a random section, a random point within it and
 * a random side. Entries can repeat, and an empty section list throws.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackOrnamentSpawningRule_Random : ITrackOrnamentSpawningRule {
	
	[SerializeField, Tooltip("The side of the track to spawn the ornament at")]
	private int m_numOccurrences = 1;

	public override void ComputeSpawnInfo(ref List<SSpawnInfo> spawnInfo, List<TrackSection> sections, bool skipIfNoBorder)
	{
		for (int i = 0; i < m_numOccurrences; i++)
		{
			int randomSection = Random.Range(0, sections.Count);
			AddSpawnInfo(ref spawnInfo, sections[randomSection], SSpawnInfo.ELocationType.TimeBased, Random.value, Random.value < 0.5f ? TrackSectionMesh.ETrackSide.Left : TrackSectionMesh.ETrackSide.Right, skipIfNoBorder);
		}
	}
}
