using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tool group that edits a selected run of sections as a separate foreground spline, with the full
/// track kept in the background, and merges the result back on leave.
/// </summary>
public class TrackEditorToolGroup_SubSpline : TrackEditorToolGroup
{
	private int 						m_startSectionIndex;
	private TrackEditorSelectable 		m_endPoint;
	private Bezier						m_backgroundSpline;
	private TrackEditorSplineSection 	m_leftmostSection;
	private TrackEditorSplineSection 	m_rightmostSection;

	public List<TrackEditorSplineSection> CurrentSections 
	{		
		get; set;
	}

	// Overrides
	public override void OnEnter(bool isFirstTool, TrackEditorTool.GridDescription gridDesc, List<TrackEditorSelectable> selectedItems)
	{
		// Setup subspline and switch background/foreground
		InitializeCurrentIndex();
		// Needs CurrentSections set to a non-empty list before entering; the default index is set
		// up first so the base class sees a valid current prefab.
		PrepareSubSpline(CurrentSections);

		// Entering base class
		base.OnEnter(isFirstTool, gridDesc, selectedItems);
	}

	public override void OnLeave()
	{
		// Restore spline and merge subspline to foreground
		RestoreMainSpline();

		// Exit base class
		base.OnLeave();
	}

	protected override void SetupTool(TrackEditorTool tool)
	{
		if (tool is TrackEditorSectionSampleTool)
		{
			(tool as TrackEditorSectionSampleTool).EndPoint = m_endPoint;
			(tool as TrackEditorSectionSampleTool).BackgroundSpline = m_backgroundSpline;
			(tool as TrackEditorSectionSampleTool).LeftmostSection = m_leftmostSection;
			(tool as TrackEditorSectionSampleTool).RightmostSection = m_rightmostSection;
		}
		if (tool is TrackEditorPresetTool)
		{
			(tool as TrackEditorPresetTool).EndPoint = m_endPoint;
			(tool as TrackEditorPresetTool).UseSubSpline = true;
		}
	}

	public void PrepareSubSpline(List<TrackEditorSplineSection> subSplineSections)
	{
		// Find leftmost section of the subspline
		m_leftmostSection = subSplineSections[0];
		// Walks outward from the first listed section through neighbours also in the list, so the
		// sections are expected to be contiguous.
		while (m_leftmostSection.LeftNeighbour != null && subSplineSections.Contains(m_leftmostSection.LeftNeighbour as TrackEditorSplineSection))
		{
			m_leftmostSection = (m_leftmostSection.LeftNeighbour as TrackEditorSplineSection);
		}

		// Find rightmost section of the subspline
		m_rightmostSection = subSplineSections[0];
		while (m_rightmostSection.RightNeighbour != null && subSplineSections.Contains(m_rightmostSection.RightNeighbour as TrackEditorSplineSection))
		{
			m_rightmostSection = m_rightmostSection.RightNeighbour as TrackEditorSplineSection;
		}

		// For swapping spline at the end of current editor tool run
		m_startSectionIndex = m_leftmostSection.SectionIndex;

		// For lock-in of the last ControlPoint of new track-segment
		m_endPoint = m_rightmostSection.LastPoint;

		// Clone Spline as background spline, e.g. spline segments in track manager which will be required in the next tool runs
		m_trackSpline.SendSplineToBackground();
		m_backgroundSpline = m_trackSpline.BackgroundSpline;

		// Extract selection for subSpline preview from background
		int subSplineStartIndex = m_backgroundSpline.ComputePointIndex((m_leftmostSection.FirstPoint as TrackEditorSplinePoint).PointIndex - (2 * (m_backgroundSpline.ControlPointsPerCurveCount - 1)));
		// The foreground covers two curves' worth of points starting two curves before the
		// leftmost section. With 4 points per curve, start = first point index - 6 and end = start
		// + 6.
		int subSplineEndIndex = m_backgroundSpline.ComputePointIndex(subSplineStartIndex + (2 * (m_trackSpline.ControlPointsPerCurveCount - 1)));
		m_trackSpline.SetFromSpline(m_backgroundSpline, false, subSplineStartIndex, subSplineEndIndex, true);

		foreach (TrackEditorSelectable item in m_trackSpline.BackgroundSelectables)
		{
			if (item is TrackEditorSplineSection)
			{
				TrackEditorSplineSection currSection = item as TrackEditorSplineSection;
				// spline preview section... one earlier
				// track-segment section... two earlier
				if (currSection.SectionIndex >= (m_leftmostSection.SectionIndex > 0 ? m_leftmostSection.SectionIndex - 2 : 0) && 
					currSection.SectionIndex < m_rightmostSection.SectionIndex + 1)
				{
					currSection.Visible = false;
					currSection.FirstPoint.Visible = false;
					currSection.LastPoint.Visible = false;
				}
			}
		}

		// Fine tune foreground spline visibility for subSpline use
		for (int i = 0; i < m_trackSpline.ControlPoints.Count; ++i)
		{
			// Every foreground item is disabled, then only the two boundary points are re-enabled,
			// so just the sub-spline ends stay editable.
			m_trackSpline.ControlPoints[i].Enabled = false;
		}
		for (int i = 0; i < m_trackSpline.Sections.Count; ++i)
		{
			m_trackSpline.Sections[i].Enabled = false;
		}
		m_leftmostSection.FirstPoint.Visible = true;
		m_rightmostSection.LastPoint.Visible = true;
		m_leftmostSection.FirstPoint.Enabled = true;
		m_rightmostSection.LastPoint.Enabled = true;

		// in order to allow direction/transversal indicator to appear at last point of spline preview
		m_trackSpline.PrevPoint.ShowDirection = false;
		m_trackSpline.PrevPoint.ShowTransversal = false;

		m_trackSpline.LastPoint.ShowLimitLines = false;
	}

	public void RestoreMainSpline()
	{
		// compute a to-be-focused section from computed startSectionIndex
		int focusSectionIndex = m_startSectionIndex + m_trackSpline.BezierSpline.CurveCount - 2;
		m_trackSpline.SyncEditorPreviews();
		m_trackSpline.RemoveFirstSection();
		// Called twice to drop the two leading preview curves added by PrepareSubSpline before
		// swapping the splines back.
		m_trackSpline.RemoveFirstSection();
		m_trackSpline.SwitchBackgroundAndForegroundSplines();
		// 2 curves count adjusted to always extend/truncate 2 previews as well as 2 full sections
		m_trackSpline.MergeBackgroundIntoForeground(m_startSectionIndex, 2);
		m_trackSpline.ClearBackgroundTrack();
		m_trackSpline.TrackManager.ClearProcedural();
		m_trackSpline.TrackManager.RefreshSpline(m_trackSpline.BezierSpline, true);

		// erase spline previews
		m_trackSpline.ClearEditorPreviewRequests();

		// Call before grid refresh
		m_trackSpline.RefreshAllRenderPoints();
		
		// Select new CP and call grid recalculation
		m_currentTool.ClearSelection();
		for (int i = 0; i < m_trackSpline.Sections.Count; ++i)
		{
			TrackEditorSplineSection currSection = m_trackSpline.Sections[i] as TrackEditorSplineSection;
			if (currSection != null && currSection.SectionIndex == focusSectionIndex)
			{
				TrackEditorSelectable cp = currSection.FirstPoint;
				// The grid is oriented from the point two sections back toward the focus point; an
				// open track's first two sections have none, and the focus point stands in.
				TrackEditorSelectable backSection = currSection.LeftNeighbour != null ? currSection.LeftNeighbour.LeftNeighbour : null;
				TrackEditorSelectable backCP = backSection != null ? (backSection as TrackEditorSplineSection).FirstPoint : cp;
				m_currentTool.RefreshGridParameters(cp.transform.position, backCP.transform.position, (backCP as TrackEditorSplinePoint).Normal);
				m_currentTool.AddItemToSelection(currSection.FirstPoint);
				break;
			}
		}
	}
}
