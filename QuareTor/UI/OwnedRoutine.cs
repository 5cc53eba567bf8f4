/*
 * Runs a coroutine whose nested IEnumerator steps are flattened onto an explicit stack, so the
 * owner sees only wait values and can stop the whole chain at once. MoveNext advances the
 * innermost enumerator, pushes any IEnumerator it yields, and pops and disposes enumerators that
 * have finished. Dispose unwinds the stack from the innermost enumerator outward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 持ち主が止められるコルーチン。入れ子の IEnumerator を自分で展開して進め、Current には待ちの値
    /// （null・AsyncOperation・CustomYieldInstruction・WaitFor… など）だけを出す。入れ子の例外は MoveNext から出る。
    /// Dispose は展開中の全段を内側から Dispose して finally を走らせ、以後の MoveNext は false。何度呼んでもよい。
    /// </summary>
    public sealed class OwnedRoutine : IEnumerator, IDisposable
    {
        /// <summary>
        /// The innermost running enumerator is on top; the one below resumes only after it has
        /// finished and been popped.
        /// </summary>
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();

        public OwnedRoutine(IEnumerator routine)
        {
            // A null routine leaves the stack empty, so the first MoveNext returns false.
            if (routine != null) _stack.Push(routine);
        }

        public object Current { get; private set; }

        public bool MoveNext()
        {
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                // Disposing a finished enumerator and continuing lets the enumerator below take
                // its next step within the same call.
                if (!top.MoveNext())
                {
                    (_stack.Pop() as IDisposable)?.Dispose();
                    continue;
                }
                // CustomYieldInstruction implements IEnumerator but has to reach Unity as a wait
                // value, so it is not nested. For example, yield return new WaitUntil(...) comes
                // out as Current, while yield return Other() is pushed and run in place.
                if (top.Current is IEnumerator nested && !(nested is CustomYieldInstruction))
                {
                    _stack.Push(nested);
                    continue;
                }
                Current = top.Current;
                return true;
            }
            Current = null;
            return false;
        }

        public void Reset() => throw new NotSupportedException();

        /// <summary>
        /// Pops the innermost enumerator first, so nested finally blocks run before the ones that
        /// enclose them; afterwards MoveNext finds an empty stack and returns false.
        /// </summary>
        public void Dispose()
        {
            Current = null;
            while (_stack.Count > 0) (_stack.Pop() as IDisposable)?.Dispose();
        }
    }
}
