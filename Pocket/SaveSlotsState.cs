/*
 * Tracks the save/load screen's mode, page, focus, overwrite confirmation and save progress as a
 * small phase machine with no UI of its own. Slot 0 appears on every page, and slots 1 to 15 fill
 * three pages of five. Revision goes up on each visible change; Dispatch succeeds only when the
 * caller passes the Revision value read after BeginDecision. Saves carry a separate _saveRevision
 * token, so a save that finishes late after another save, a reset or a shown result is ignored.
 */
using System;

namespace Pocket
{
    internal sealed class SaveSlotsState
    {
        /// <summary>
        /// Busy covers DecisionDelay and every phase declared after it.
        /// </summary>
        internal enum Phase
        {
            Idle,
            Confirming,
            DecisionDelay,
            Dispatching,
            Saving,
            Loading,
        }

        internal const int PageSize = 5;
        internal const int PageCount = 3;
        /// <summary>
        /// Configure picks the starting mode only on its first call after construction or Reset.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Each mode remembers its own page and focus across mode switches.
        /// </summary>
        private int _savePage,
            _loadPage;
        private int _saveRevision;
        private int _saveFocus = -1,
            _loadFocus = -1;
        internal Phase Current { get; private set; }
        internal bool Busy => Current >= Phase.DecisionDelay;
        internal bool SavingMode { get; private set; }
        internal bool AllowSave { get; private set; }
        internal int Focus { get; set; } = -1;
        internal int ConfirmSlot { get; private set; } = -1;
        internal bool ConfirmYes { get; set; }
        internal int SavedSlot { get; private set; } = -1;
        internal int Page { get; private set; }
        internal int Revision { get; private set; }
        internal float SavedAt { get; private set; }
        internal string Error { get; private set; }

        /// <summary>
        /// Later calls keep the current mode, except that disallowing saves forces load mode.
        /// </summary>
        internal void Configure(bool allowSave, bool saving = true)
        {
            AllowSave = allowSave;
            if (!_initialized)
            {
                SavingMode = allowSave && saving;
                _initialized = true;
            }
            if (!allowSave)
                SavingMode = false;
        }

        internal void Rebind() => Revision++;

        /// <summary>
        /// Slot 7 gives (7 − 1) / 5 = 1, so page 1. Slot 0 is on every page and negative slots on
        /// none.
        /// </summary>
        internal bool OnPage(int slot) => slot == 0 || (slot > 0 && (slot - 1) / PageSize == Page);

        /// <summary>
        /// Bumping both counters makes any pending Dispatch or CompleteSave fail.
        /// </summary>
        internal void Reset()
        {
            Revision++;
            _saveRevision++;
            Current = Phase.Idle;
            Focus = ConfirmSlot = SavedSlot = _saveFocus = _loadFocus = -1;
            _loadPage = _savePage = Page = 0;
            AllowSave = SavingMode = _initialized = ConfirmYes = false;
            Error = null;
        }

        /// <summary>
        /// Refused while a save runs. Stores the outgoing mode's focus and page, restores the
        /// incoming mode's, cancels any confirmation, and drops a restored focus that is no longer
        /// available.
        /// </summary>
        internal bool SetMode(bool saving, Func<int, bool> available)
        {
            if (Current == Phase.Saving)
                return false;
            Revision++;
            if (SavingMode)
            {
                _saveFocus = Focus;
                _savePage = Page;
            }
            else
            {
                _loadFocus = Focus;
                _loadPage = Page;
            }
            SavingMode = AllowSave && saving;
            Current = Phase.Idle;
            ConfirmSlot = -1;
            Error = null;
            Focus = SavingMode ? _saveFocus : _loadFocus;
            Page = SavingMode ? _savePage : _loadPage;
            if (Focus >= 0 && !available(Focus))
                Focus = -1;
            return true;
        }

        internal bool SetPage(int page)
        {
            if (Busy || ConfirmSlot >= 0)
                return false;
            page = Math.Max(0, Math.Min(PageCount - 1, page));
            if (Page == page)
                return false;
            Page = page;
            Revision++;
            if (!OnPage(Focus))
                Focus = -1;
            return true;
        }

        /// <summary>
        /// Walks the 16 slots in a circle; adding 15 mod 16 steps back by one. With no focus, page
        /// 0 starts at −1 so the first forward step lands on 0, and page 1 starts at 5 going
        /// forward or 11 going back. If no slot is available, Focus stays as it was. Landing on
        /// another page switches to it, but slot 0 never switches the page.
        /// </summary>
        internal void MoveFocus(int direction, Func<int, bool> available)
        {
            if (Busy || ConfirmSlot >= 0 || direction == 0)
                return;
            int current = Focus >= 0
                ? Focus
                : direction > 0
                    ? (Page == 0 ? -1 : Page * PageSize)
                    : (Page + 1) * PageSize + 1;
            for (int i = 0; i < PageSize * PageCount + 1; i++)
            {
                current = (current + (direction > 0 ? 1 : PageSize * PageCount))
                    % (PageSize * PageCount + 1);
                if (available(current))
                {
                    Focus = current;
                    break;
                }
            }
            if (Focus > 0 && !OnPage(Focus))
            {
                Page = (Focus - 1) / PageSize;
                Revision++;
            }
        }

        /// <summary>
        /// Confirming always starts with the negative answer chosen.
        /// </summary>
        internal void SelectRequest(int slot, bool confirm)
        {
            Revision++;
            Focus = slot;
            Error = null;
            if (confirm)
            {
                ConfirmSlot = slot;
                ConfirmYes = false;
                Current = Phase.Confirming;
            }
        }

        internal bool CancelConfirmation()
        {
            if (ConfirmSlot < 0 || Current == Phase.Saving)
                return false;
            Revision++;
            Current = Phase.Idle;
            ConfirmSlot = -1;
            ConfirmYes = false;
            return true;
        }

        /// <summary>
        /// The uint cast rejects negative slots along with those above 15; slot 0 is refused in
        /// saving mode.
        /// </summary>
        internal bool BeginDecision(int slot)
        {
            if (Busy || (uint)slot >= PageSize * PageCount + 1 || (SavingMode && slot == 0))
                return false;
            Revision++;
            Current = Phase.DecisionDelay;
            Error = null;
            return true;
        }

        /// <summary>
        /// Clears the confirmation; saving moves to Dispatching and loading moves to Loading.
        /// </summary>
        internal bool Dispatch(int revision)
        {
            if (revision != Revision || Current != Phase.DecisionDelay)
                return false;
            ConfirmSlot = -1;
            Current = SavingMode ? Phase.Dispatching : Phase.Loading;
            return true;
        }

        /// <summary>
        /// Does nothing if BeginSave has already moved the phase to Saving.
        /// </summary>
        internal void EndDispatch()
        {
            if (Current == Phase.Dispatching)
                Current = Phase.Idle;
        }

        /// <summary>
        /// The returned token must go back to CompleteSave.
        /// </summary>
        internal int BeginSave()
        {
            Current = Phase.Saving;
            return ++_saveRevision;
        }

        /// <summary>
        /// A stale token or a phase other than Saving returns false and changes nothing.
        /// </summary>
        internal bool CompleteSave(int revision, int slot, float now, string error)
        {
            if (revision != _saveRevision || Current != Phase.Saving)
                return false;
            if (error == null)
            {
                ShowSaved(slot, now);
            }
            else
            {
                ShowError(error);
            }
            return true;
        }

        /// <summary>
        /// Bumping _saveRevision here invalidates any save token still outstanding.
        /// </summary>
        internal void ShowSaved(int slot, float now)
        {
            _saveRevision++;
            SavedSlot = slot;
            SavedAt = now;
            Error = null;
            Current = Phase.Idle;
        }

        internal void ShowError(string error)
        {
            _saveRevision++;
            Error = error;
            SavedSlot = -1;
            Current = Phase.Idle;
        }
    }
}
