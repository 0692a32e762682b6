// Stand-in for UnityEngine.WaitForFixedUpdate (the engine can't be had here): a coroutine resumes
// after the next fixed step.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
