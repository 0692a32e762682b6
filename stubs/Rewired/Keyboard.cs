// Stand-in for Rewired's Keyboard (the plug-in can't be had here): the one keyboard, id 0.
namespace Rewired
{
    public sealed class Keyboard : Controller
    {
        internal Keyboard()
            : base(0, "Keyboard", ControllerType.Keyboard)
        {
        }
    }
}
