/*
 * Combines a slot write result with the outcome of writing the progress record, and reports
 * success only when both went through.
 */
namespace Pocket
{
    /// <summary>手動セーブの結果。スロット本体と進行記録 (system.json) の両方。</summary>
    public sealed class ManualSaveResult
    {
        readonly bool _systemWritten;

        public SlotWriteResult Slot { get; }
        /// <summary>null なら進行記録も書けた (書かなかった場合も null)。</summary>
        public string SystemError { get; }

        /// <summary>
        /// When a thumbnail was requested it must also have been written; without a request its
        /// flag is ignored.
        /// </summary>
        public bool Succeeded => _systemWritten && Slot.SlotWritten && Slot.Error == null
            && (!Slot.ThumbnailRequested || Slot.ThumbnailWritten);

        public ManualSaveResult(SlotWriteResult slot, string systemError)
        {
            Slot = slot;
            SystemError = systemError;
            _systemWritten = systemError == null;
        }

        /// <summary>systemSucceeded が null なら進行記録は書いていない。</summary>
        public ManualSaveResult(SlotWriteResult slot, bool? systemSucceeded)
        {
            Slot = slot;
            _systemWritten = systemSucceeded == true;
            // This overload has no reason text of its own, so a failed system write records
            // SaveStore.SaveError.
            SystemError = systemSucceeded == false ? SaveStore.SaveError : null;
        }
    }
}
