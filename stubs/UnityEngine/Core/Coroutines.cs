// Stand-in for UnityEngine.Coroutine and the yield instructions (WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame, WaitUntil, WaitWhile, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Waits in scaled game time.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // An IEnumerator that keeps the coroutine waiting while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double m_End;
        /// <summary>
        /// The deadline is fixed here when the instruction is made, unlike Unity, which starts the
        /// wait at the first keepWaiting check and resets it once the wait is over. An instance
        /// made early, or yielded a second time, waits less here than in Unity, or not at all.
        /// </summary>
        public WaitForSecondsRealtime(float time) { m_End = Time.s_Realtime + time; }
        public override bool keepWaiting => Time.s_Realtime < m_End - Time.Epsilon;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    // Something that completes later; the stand-in's operations are done when they are returned.
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    // A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal bool m_Done, m_EndOfFrame;
        internal Func<bool> m_Ready;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        internal bool CanResume(bool endOfFrame)
        {
            if (m_Done || m_Owner.m_Destroyed) return false;
            return endOfFrame ? m_EndOfFrame : !m_EndOfFrame && m_Ready != null && m_Ready();
        }

        // Runs until the next yield that waits.
        internal void Step()
        {
            m_Ready = null;
            m_EndOfFrame = false;
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_Done = true; return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) m_Done = true;
                    continue;
                }
                int frame = Time.frameCount;
                switch (top.Current)
                {
                    case WaitForEndOfFrame _: m_EndOfFrame = true; return;
                    case WaitForSeconds w:
                        double end = Time.s_Time + w.m_Seconds;
                        m_Ready = () => Time.frameCount > frame && Time.s_Time >= end - Time.Epsilon; return;
                    case Coroutine c: m_Ready = () => c.m_Done; return;
                    case AsyncOperation op: m_Ready = () => op.isDone; return;
                    case IEnumerator inner: m_Stack.Push(inner); continue;
                    default: m_Ready = () => Time.frameCount > frame; return; // null: the next frame
                }
            }
        }
    }
}
