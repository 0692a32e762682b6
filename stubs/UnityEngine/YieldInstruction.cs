// Stand-in for UnityEngine.YieldInstruction (the engine can't be had here): the base of what a
// coroutine yields to wait.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
