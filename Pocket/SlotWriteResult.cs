/*
 * Immutable result of one slot write, holding the slot and thumbnail outcomes apart so the slot
 * can count as written while the thumbnail failed.
 */
namespace Pocket
{
    /// <summary>スロット 1 件の書込み結果。本体とサムネイルを分けて持つ。</summary>
    public sealed class SlotWriteResult
    {
        public bool SlotWritten { get; }
        /// <summary>
        /// ManualSaveResult uses this to decide whether ThumbnailWritten counts toward success.
        /// </summary>
        internal bool ThumbnailRequested { get; }
        public bool ThumbnailWritten { get; }
        /// <summary>null なら全部書けた。サムネイルだけの失敗でも入る。</summary>
        public string Error { get; }

        public SlotWriteResult(bool slotWritten, bool thumbnailRequested, bool thumbnailWritten,
            string failureReason)
        {
            SlotWritten = slotWritten;
            ThumbnailRequested = thumbnailRequested;
            ThumbnailWritten = thumbnailWritten;
            Error = failureReason;
        }
    }
}
