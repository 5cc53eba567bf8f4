/*
 * Joins two separate completions, the slot write and the shared system-state write, into one
 * ManualSaveResult. Each side keeps only its first report, and the callback fires once both have
 * arrived, in either order.
 */
using System;

namespace Pocket
{
    /// <summary>スロット本体と、リングから分離した共通状態の両方を判定してから完了する。</summary>
    internal sealed class ManualSaveOperation
    {
        Action<ManualSaveResult> _onDone;
        SlotWriteResult _slot;
        string _systemError;
        bool _slotDone;
        bool _systemDone;

        internal ManualSaveOperation(Action<ManualSaveResult> onDone)
        {
            _onDone = onDone;
        }

        internal void CompleteSlot(SlotWriteResult result)
        {
            if (_slotDone) return;
            _slot = result;
            _slotDone = true;
            TryComplete();
        }

        internal void CompleteSystem(string error)
        {
            if (_systemDone) return;
            _systemError = error;
            _systemDone = true;
            TryComplete();
        }

        void TryComplete()
        {
            if (!_slotDone || !_systemDone) return;
            var done = _onDone;
            // Clearing the callback before invoking it means a re-entrant or later call can never
            // deliver the result twice.
            _onDone = null;
            done?.Invoke(new ManualSaveResult(_slot, _systemError));
        }
    }
}
