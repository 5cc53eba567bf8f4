using System;

namespace QuareTor.UI
{
    /// <summary>
    /// モーダルの開閉の状態。閉じ始めから閉じ終わりまでは Closing で、閉じ終えると開いていない状態へ戻る。
    /// </summary>
    public sealed class ModalSession
    {
        Action _onClosed;
        // Each open, reset or close bumps this, so a close callback from an earlier close does nothing.
        int _generation;

        public bool IsOpen { get; private set; }
        public bool Closing { get; private set; }

        public void Open()
        {
            Reset();
            IsOpen = true;
        }

        public void Reset()
        {
            IsOpen = Closing = false;
            _onClosed = null;
            _generation++;
        }

        /// <summary>
        /// 閉じ始める。返す Action は閉じる演出が終わったときに呼ぶもので、onClosed を一度だけ走らせる。
        /// </summary>
        public Action BeginClose(Action onClosed)
        {
            Closing = true;
            _onClosed = onClosed;
            int generation = ++_generation;
            return () => { if (generation == _generation) CompleteClose(); };
        }

        /// <summary>閉じる途中ならすぐ閉じ終える。</summary>
        public void CompleteClose()
        {
            if (!Closing) return;
            Action onClosed = _onClosed;
            Reset();
            onClosed?.Invoke();
        }
    }
}
