// Stand-in for the ProMouse plug-in (it can't be had here), which moves the system cursor: here it
// moves the engine stand-in's mouse, at once, so it is never busy with a move.
using UnityEngine;

public class ProMouse
{
    private static readonly ProMouse s_instance = new ProMouse();

    public static ProMouse Instance
    {
        get { return s_instance; }
    }

    public bool MouseBusy
    {
        get { return false; }
    }

    public void SetCursorPosition(int x, int y)
    {
        EngineHost.SetMousePosition(new Vector3(x, y, 0.0f));
    }

    // The cursor in the game window's pixels.
    public Vector3 GetLocalMousePosition()
    {
        return Input.mousePosition;
    }
}
