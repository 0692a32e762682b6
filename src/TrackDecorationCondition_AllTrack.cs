/*
 * Condition that always holds and appends only the section at startSectionIndex to the caller's
 * list.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackDecorationCondition_AllTrack : ITrackDecorationCondition {
    // ITrackDecorationCondition implementation

    public override bool Evaluate(Track track, int startSectionIndex, ref List<TrackSection> sections)
    {
        sections.Add(track.Sections[startSectionIndex]);
        return true;
    }
}
