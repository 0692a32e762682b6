/*
 * Edits the selected spline points and sections. It can delete deletable items after a
 * confirmation box, split a selected section, or hand a section over to a separate break tool
 * group. Track decoration is suspended while the tool is active and resumed when it is left. Every
 * action returns at once when the tool is suspended, and split and break act only on the first
 * selected section.
 */
using UnityEngine;
using UnityEngine.Events;

public class TrackEditorEditTool : TrackEditorSplinePointSelectTool
{
    [SerializeField]
    private TrackEditorToolGroup m_breakToolGroupPrefab = null;

    protected override void RegisterInputs()
    {
        base.RegisterInputs();

        RegisterButtonInput(RewiredActions.Editor_Delete, Rewired.InputActionEventType.ButtonJustPressed, OnDeletePoint);
        RegisterButtonInput(RewiredActions.Editor_SplitSection, Rewired.InputActionEventType.ButtonJustPressed, OnSplitSection);
        RegisterButtonInput(RewiredActions.Editor_CutSection, Rewired.InputActionEventType.ButtonJustPressed, OnBreakSection);
    }

    protected override void UnregisterInputs()
    {
        base.UnregisterInputs();

        UnregisterButtonInput(OnDeletePoint);
        UnregisterButtonInput(OnSplitSection);
        UnregisterButtonInput(OnBreakSection);
    }

    protected override string GetToolName()
    {
        return "EditTool";
    }

    protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
    {
        base.DoOnEnter(firstTool, isFirstToolWithinGroup);
        // Paired with ResumeDecoration in DoOnLeave.
        TrackEditor.Decorator.SuspendDecoration();
    }

    protected override void DoOnLeave()
    {
        base.DoOnLeave();
        TrackEditor.Decorator.ResumeDecoration();
    }

    private void OnDeletePoint(Rewired.InputActionEventData inputData)
    {
        if(Suspended)
        {
            return;
        }

        bool deletableSelection = false;

        // Prompts only when at least one selected item can be deleted; otherwise the button does
        // nothing.
        foreach (TrackEditorSelectable selectable in SelectedItems)
        {
            if (selectable.CanBeDeleted())
            {
                deletableSelection = true;
                break;
            }
        }

        if (deletableSelection)
        {
            UiManager.Instance.ShowMessageBox(Player, "This will delete the selected pointt. Are you sure?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, DoDeletePoint);
        }
    }

    /// <summary>
    /// Runs on confirmation and re-checks CanBeDeleted for each item, removing only those that
    /// pass.
    /// </summary>
    private void DoDeletePoint()
    {
        foreach (TrackEditorSelectable selected in SelectedItems)
        {
            if (selected.CanBeDeleted())
            {
                selected.RemoveFromSpline();
            }
        }
    }

    private void OnSplitSection(Rewired.InputActionEventData inputData)
    {
        if (Suspended)
        {
            return;
        }

        foreach (TrackEditorSelectable selected in SelectedItems)
        {
            if(selected is TrackEditorSplineSection)
            {
                TrackEditorSplineSection selectedSection = selected as TrackEditorSplineSection;
                // The section is deselected before Split, along with neighbours joined to it
                // through a helper point. A helper first point deselects the left neighbour and
                // its first point, and a helper last point does the same on the right.
                selectedSection.Selected = false;

                if(selectedSection.FirstPoint.IsHelper)
                {
                    selectedSection.LeftNeighbour.Selected = false;
                    (selectedSection.LeftNeighbour as TrackEditorSplineSection).FirstPoint.Selected = false;
                }

                if(selectedSection.LastPoint.IsHelper)
                {
                    selectedSection.RightNeighbour.Selected = false;
                    (selectedSection.RightNeighbour as TrackEditorSplineSection).LastPoint.Selected = false;
                }

                selectedSection.Split();

                break;
            }
        }
    }

    private void OnBreakSection(Rewired.InputActionEventData inputData)
    {
        if (Suspended)
        {
            return;
        }

        foreach (TrackEditorSelectable selected in SelectedItems)
        {
            if (selected is TrackEditorSplineSection)
            {
                TrackEditorSplineSection selectedSection = selected as TrackEditorSplineSection;

                // Sections joined through helper points travel with the selected one, so the list
                // holds one to three sections.
                var affectedSections = new System.Collections.Generic.List<TrackEditorSplineSection>() { selectedSection };

                if (selectedSection.FirstPoint.IsHelper)
                {
                    affectedSections.Add(selectedSection.LeftNeighbour as TrackEditorSplineSection);
                }

                if (selectedSection.LastPoint.IsHelper)
                {
                    affectedSections.Add(selectedSection.RightNeighbour as TrackEditorSplineSection);
                }

                TrackEditorToolGroup newToolGroup = Instantiate<TrackEditorToolGroup>(m_breakToolGroupPrefab);
                newToolGroup.transform.parent = TrackEditor.transform;
                // The sections are handed over only if the prefab is a SubSpline group.
                if (newToolGroup is TrackEditorToolGroup_SubSpline)
                {
                    (newToolGroup as TrackEditorToolGroup_SubSpline).CurrentSections = affectedSections;
                }

                // Marks this tool finished and sets the newly created group as the next tool group
                // instance.
                IsDone = true;
                NextToolGroupInstance = newToolGroup;

                break;
            }
        }
    }
}
