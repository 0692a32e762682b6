/// <summary>
/// Shows the editor help panel while this tool is active, turning it on when entered and off when
/// left; it does nothing per frame.
/// </summary>
public class TrackEditorHelpTool : TrackEditorTool
{
    protected override string GetToolName()
    {
        return "HelpTool";
    }

    protected override void DoOnEnter(bool firstTool, bool isFirstToolWithinGroup)
    {
        base.DoOnEnter(firstTool, isFirstToolWithinGroup);

        Canvas.ToggleHelp(true);
    }

    protected override void DoOnLeave()
    {
        base.DoOnLeave();

        Canvas.ToggleHelp(false);
    }

    protected override void DoUpdate()
    {
    }
}
