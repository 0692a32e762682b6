// Stand-in for UnityEngine.Projector (the engine can't be had here): a placeholder; nothing is drawn.
namespace UnityEngine
{
    public class Projector : Behaviour
    {
    }
}
