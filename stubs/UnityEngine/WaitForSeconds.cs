// Stand-in for UnityEngine.WaitForSeconds (the engine can't be had here): a coroutine resumes once
// this much scaled time has passed.
namespace UnityEngine
{
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
