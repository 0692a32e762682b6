// Stand-in for UnityEngine.KeyCode (the engine can't be had here): the keys the game reads, with the
// engine's numbering.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        F5 = 286,
        F6 = 287,
        JoystickButton0 = 330,
        JoystickButton1 = 331
    }
}
