// Stand-in for Rewired's Joystick (the plug-in can't be had here): a pad the host plugs with
// InputHost.PlugJoystick; ids go 0, 1, 2... in plug order and are not reused until InputHost.Reset.
namespace Rewired
{
    public sealed class Joystick : Controller
    {
        internal Joystick(int id)
            : base(id, "Gamepad " + (id + 1), ControllerType.Joystick)
        {
        }
    }
}
