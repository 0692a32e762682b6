// Stand-in for Rewired's Mouse (the plug-in can't be had here): the one mouse, id 0.
namespace Rewired
{
    public sealed class Mouse : Controller
    {
        internal Mouse()
            : base(0, "Mouse", ControllerType.Mouse)
        {
        }
    }
}
