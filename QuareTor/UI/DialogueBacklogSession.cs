/*
 * Holds the mutable state of one backlog viewing: a ModalSession lifetime, selection, resume and
 * read indexes, scroll-anchor values and flags. Reset returns every field to its start value,
 * where -1 means no index.
 */
using UnityEngine.UI;
namespace QuareTor.UI
{
    internal sealed class DialogueBacklogSession
    {
        internal readonly ModalSession Lifetime = new ModalSession();
        internal int Selected = -1, PendingResume = -1, ReadIndex = -1;
        internal int AnchorRow = -1;
        internal float Normalized, AnchorFraction;
        internal bool AnchorAtEnd, RestoreAnchor, NeedsEntrance, ClosedDirty;
        internal void Reset()
        {
            Lifetime.Reset();
            Selected = PendingResume = ReadIndex = AnchorRow = -1;
            Normalized = AnchorFraction = 0f;
            AnchorAtEnd = RestoreAnchor = NeedsEntrance = ClosedDirty = false;
        }
    }
}
