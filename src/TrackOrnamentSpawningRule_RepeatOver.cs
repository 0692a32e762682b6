/*
 * Places ornaments every m_repeatDistance along the sections, each step varied by up to half of
 * m_variance either way. The leftover distance is carried in m_distance from section to section
 * and across calls until Reset. Entries are distance-based offsets on a fixed side, a random side
 * per ornament, or both sides at the same distance.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackOrnamentSpawningRule_RepeatOver : ITrackOrnamentSpawningRule {

	public enum ETrackSide
	{
		Random,
		Left,
		Right,
		Both
	}
	
	/// <summary>
	/// The side of the track to spawn the ornaments at
	/// </summary>
	[SerializeField, Tooltip("The side of the track to spawn the ornaments at")]
	private ETrackSide m_trackSide;
	
	[SerializeField, Range(1, 1000)]
	private float		m_repeatDistance = 10.0f;
	
	[SerializeField, Range(0, 1000)]
	private float		m_variance = 0.0f;

	[SerializeField]
	private bool		m_skipFirst = false;

	private float		m_distance;
	
	public override void ComputeSpawnInfo(ref List<SSpawnInfo> spawnInfo, List<TrackSection> sections, bool skipIfNoBorder)
	{
        // Left is the default, which covers both Left and Both.
        TrackSectionMesh.ETrackSide trackSide = TrackSectionMesh.ETrackSide.Left;
        switch (m_trackSide)
        {
            case ETrackSide.Right:
                trackSide = TrackSectionMesh.ETrackSide.Right;
                break;
            case ETrackSide.Random:
                trackSide = Random.value > 0.5f ? TrackSectionMesh.ETrackSide.Left : TrackSectionMesh.ETrackSide.Right;
                break;
        }

        foreach (TrackSection section in sections)
		{
			if (m_trackSide == ETrackSide.Both)
			{
				trackSide = TrackSectionMesh.ETrackSide.Left;
			}

			bool validSection = true;
			while (validSection)
			{
				// With a length of 25 and a step of 10, entries go at 0, 10 and 20, and 30 − 25 =
				// 5 carries into the next section. A distance equal to the length still spawns
				// here.
				if (m_distance > section.SectionMesh.Length)
				{
					m_distance -= section.SectionMesh.Length;
					validSection = false;
				}
				
				if (validSection)
				{
					AddSpawnInfo(ref spawnInfo, section, SSpawnInfo.ELocationType.DistanceBased, m_distance, trackSide, skipIfNoBorder);
					// With Both, the distance advances only after the right-side entry, so each
					// distance gets a left entry and then a right entry.
					if (m_trackSide != ETrackSide.Both || trackSide == TrackSectionMesh.ETrackSide.Right)		// increment if it is not an ETrackSide.Both side (only increment once left and right and Both)
                    {
                        m_distance += ComputeNewDistance();
                    }

                    switch (m_trackSide)
					{
					case ETrackSide.Left:
						trackSide = TrackSectionMesh.ETrackSide.Left;
						break;
					case ETrackSide.Right:
						trackSide = TrackSectionMesh.ETrackSide.Right;
						break;
					case ETrackSide.Random:
						trackSide = Random.value > 0.5f ? TrackSectionMesh.ETrackSide.Left : TrackSectionMesh.ETrackSide.Right;
						break;
					case ETrackSide.Both:
						trackSide = trackSide == TrackSectionMesh.ETrackSide.Left ? TrackSectionMesh.ETrackSide.Right : TrackSectionMesh.ETrackSide.Left;
						break;
					}
				}
			}
		}
	}

    public override void Reset()
    {
        base.Reset();

        // With m_skipFirst, the first ornament lands one step in rather than at distance 0.
        m_distance = m_skipFirst ? ComputeNewDistance() : 0;
    }
	
	private float ComputeNewDistance()
	{
		// A repeat distance of 10 with variance 4 gives steps between 8 and 12.
		return m_variance == 0 ? m_repeatDistance : m_repeatDistance + Random.Range(-m_variance * 0.5f, m_variance * 0.5f);
	}

}
