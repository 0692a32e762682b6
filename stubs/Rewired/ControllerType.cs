// Stand-in for Rewired's ControllerType (the plug-in can't be had here), with Rewired's numbering.
namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20
    }
}
