/*
 * Places a single time-based ornament at the start of the first section, the middle of the run, or
 * the end of the last section, on a fixed or random side.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackOrnamentSpawningRule_OneTime : ITrackOrnamentSpawningRule {

	public enum EPositionType
	{
		BeforeSection,
		WithinSection,
		AfterSection
	}
	
	public enum ETrackSide
	{
		Random,
		Left,
		Right
	}
	
	/// <summary>
	/// The side of the track to spawn the ornament at
	/// </summary>
	[SerializeField, Tooltip("The side of the track to spawn the ornament at")]
	private ETrackSide m_trackSide = ETrackSide.Random;
	
	[SerializeField, Tooltip("The direction of the turn")]
	private EPositionType m_posType = EPositionType.BeforeSection;
	
	public override void ComputeSpawnInfo(ref List<SSpawnInfo> spawnInfo, List<TrackSection> sections, bool skipIfNoBorder)
	{
		TrackSection section = null;
		float spawnValue = 0;
		switch (m_posType)
		{
		case EPositionType.BeforeSection:
			section = sections[0];
			spawnValue = 0;
			break;
		case EPositionType.WithinSection:
			// The section list must be non-empty. With four sections, the midpoint is the start of
			// sections[2]; with three, it is halfway through sections[1].
			section = sections[sections.Count / 2];
			spawnValue = sections.Count % 2 == 0 ? 0 : 0.5f;
			break;
		case EPositionType.AfterSection:
			section = sections[sections.Count - 1];
			spawnValue = 1.0f;
			break;
		}

		TrackSectionMesh.ETrackSide trackSide = TrackSectionMesh.ETrackSide.Left;
		switch (m_trackSide)
		{
		case ETrackSide.Left:
			trackSide = TrackSectionMesh.ETrackSide.Left;
			break;
		case ETrackSide.Right:
			trackSide = TrackSectionMesh.ETrackSide.Right;
			break;
		case ETrackSide.Random:
			// Left when Random.value is above 0.5, otherwise Right.
			trackSide = Random.value > 0.5f ? TrackSectionMesh.ETrackSide.Left : TrackSectionMesh.ETrackSide.Right;
			break;
		}

		AddSpawnInfo(ref spawnInfo, section, SSpawnInfo.ELocationType.TimeBased, spawnValue, trackSide, skipIfNoBorder);
	}
}
