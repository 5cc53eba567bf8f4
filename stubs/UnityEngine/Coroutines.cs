// Stand-in for Unity, written from the game's callers: yield instructions and asynchronous operations.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Finishes at the start of the next frame (World.Pending).
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;

        internal AsyncOperation() { World.Pending.Add(this); }

        /// <summary>
        /// Only isDone is offered; Unity's AsyncOperation also has progress, priority and a
        /// completed event.
        /// </summary>
        public bool isDone => m_Done;

        internal virtual void Finish() { m_Done = true; }
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Func<Object> m_Load;
        Object m_Asset;
        internal ResourceRequest(Func<Object> load) { m_Load = load; }
        public Object asset => isDone ? m_Asset : (m_Asset = m_Load());
        internal override void Finish()
        {
            m_Asset = m_Load();
            base.Finish();
        }
    }
}
