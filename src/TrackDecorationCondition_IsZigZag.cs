using UnityEngine;
using System.Collections.Generic;

public class TrackDecorationCondition_IsZigZag : ITrackDecorationCondition {
	
	enum EDirection
	{
		Left,
		Right
	}
	
	[System.Serializable]
	private struct STurnConditions
	{
		/// <summary>
		/// The condition used to check left turns
		/// </summary>
		[Tooltip("The condition used to check left turns")]
		public TrackDecorationCondition_IsTurn m_leftTurnCondition;
		
		/// <summary>
		/// The condition used to check right turns
		/// </summary>
		[Tooltip("The condition used to check right turns")]
		public TrackDecorationCondition_IsTurn m_rightTurnCondition;
	}

	[SerializeField, Tooltip("List of conditions used to check sharp turns")]
	private List<STurnConditions>		m_turnConditions;

	const float m_angleOverLengthRatio = 0.35f;     // 1 degree reduction allowed for every 35cm
	const int	    m_minNumSectionForward = 1;

	const float		m_maxDistanceForward = 200.0f;
	
	void Start()
	{
		foreach (STurnConditions turnCondition in m_turnConditions)
		{
			// Only reports the first incomplete pair; Evaluate would still throw on a null
			// condition.
			if (turnCondition.m_leftTurnCondition == null || turnCondition.m_rightTurnCondition == null)
			{
				Debug.LogError("Missing member in TrackDecorationCondition_IsZigZag");
				break;
			}
		}
	}
	
	public override bool Evaluate(Track track, int startSectionIndex, ref List<TrackSection> sections)
	{
		// Tries a zig-zag that starts left, then one that starts right; the sections a failed try
		// appended are removed, so a failure leaves the list as it was.
		int count = sections.Count;
		bool success = IsZigZag(track, startSectionIndex, ref sections, EDirection.Left);
		if (!success)
		{
			sections.RemoveRange(count, sections.Count - count);
			success = IsZigZag(track, startSectionIndex, ref sections, EDirection.Right);
		}
		if (!success)
		{
			sections.RemoveRange(count, sections.Count - count);
		}

		return success;
	}

	private bool IsZigZag(Track track, int startSectionIndex, ref List<TrackSection> sections, EDirection startDirection)
	{
		int		numTurns = 0;
		EDirection	curDirection = startDirection;
		bool	hasZigZag = true;

		while (hasZigZag)
		{
			hasZigZag = false;
			
			// Pairs are tried in list order; the first that matches in the current direction wins.
			foreach (STurnConditions turnCondition in m_turnConditions)
			{			
				ITrackDecorationCondition curCondition = curDirection == EDirection.Left ? turnCondition.m_leftTurnCondition : turnCondition.m_rightTurnCondition;
				if (curCondition.Evaluate(track, startSectionIndex, ref sections))
				{
					hasZigZag = true;
					// The next turn is searched from the section after the last one matched,
					// wrapped by ComputeSectionIndex.
					startSectionIndex = track.ComputeSectionIndex(sections[sections.Count - 1].SectionIndex + 1);
					// Alternating sides is what makes the sequence a zig-zag.
					curDirection = curDirection == EDirection.Left ? EDirection.Right : EDirection.Left;
					numTurns++;
					break;
				}
			}
		}
		
		// a single turn wouldn't count as zigzag
		return numTurns > 1;
	}

}
