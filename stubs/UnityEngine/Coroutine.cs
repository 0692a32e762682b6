// Stand-in for UnityEngine.Coroutine (the engine can't be had here): a running coroutine, its stack
// of nested enumerators and what it waits for; the frame loop in EngineHost advances it.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum EWait { None, NextFrame, Seconds, FixedUpdate, Coroutine }

        internal readonly MonoBehaviour m_owner;
        internal readonly string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal EWait m_wait;
        internal int m_waitFrame;
        internal double m_resumeTime;
        internal Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            m_owner = owner;
            m_methodName = methodName;
            m_stack.Push(routine);
        }
    }
}
