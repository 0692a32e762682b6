using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Base for rules that pick a stretch of track starting at a section; Evaluate appends matching
/// sections and returns whether any matched.
/// </summary>
public abstract class ITrackDecorationCondition : MonoBehaviour {

    public struct SSpawnInfo
        {
        public TrackSection m_section;
        public enum ELocationType
        {
            TimeBased,
            DistanceBased
        }
        public ELocationType m_locationType;       /// The type of the location specification above.
        public float m_spawnValue;              /// Where the ornament was requested to be put.
        public TrackSectionMesh.ETrackSide m_trackSide;
    }

    public virtual void Reset()
	{
		// Clears per-run progress so a condition can be evaluated again from the start.
		m_currentSection = 0;
    }


    public abstract bool Evaluate(Track track, int startSectionIndex, ref List<TrackSection> sections);

    protected int m_currentSection;
}
