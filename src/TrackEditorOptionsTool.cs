/*
 * Opens the canvas options panel for the track editor when the tool is entered and closes it on
 * leave; DoUpdate is empty, so it does no per-frame work.
 */
using UnityEngine;

//------------------------------------------------------------------------
public class TrackEditorOptionsTool : TrackEditorTool
{
    protected override string GetToolName()
    {
        return "OptionsTool";
    }

    protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
    {
        base.DoOnEnter(firstTool, isFirstToolWithinGroup);

        Canvas.ToggleOptions(true, TrackEditor);
    }

    protected override void DoOnLeave()
    {
        base.DoOnLeave();

        Canvas.ToggleOptions(false, TrackEditor);
    }

    protected override void DoUpdate()
    {
    }
}
