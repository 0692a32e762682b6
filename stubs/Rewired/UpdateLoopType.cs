// Stand-in for Rewired's UpdateLoopType (the plug-in can't be had here): only Update registrations
// fire, on EngineHost.BeforeUpdate; the game uses no other loop.
namespace Rewired
{
    public enum UpdateLoopType
    {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2
    }
}
