using System;
using System.Linq;
using UnityEngine;

namespace Pocket
{
    public sealed partial class TrialImportScreen
    {
        /// <summary>
        /// 体験版のセーブを読み直し、一覧・最新の印・空き枠・選択・ページを今のファイルに合わせる。
        /// </summary>
        void RefreshEntries()
        {
            var directory = TrialSaveImport.DirectoryPath;
            _entries = TrialSaveImport.InspectAndRecover(directory);
            var withData = Enumerable.Range(0, _entries.Length).Where(i => _entries[i].HasData).ToArray();
            // The order is fixed on the first read; later reads drop vanished slots and append new
            // ones, so rows do not jump after an import or a focus change.
            _visibleSlots = _orderInitialized ? _visibleSlots.Intersect(withData).Concat(withData.Except(_visibleSlots)).ToArray() : withData;
            _orderInitialized = true;
            _latestSlot = _visibleSlots.Where(i => _entries[i].Source != null)
                .OrderByDescending(i => _entries[i].Source.savedUtcTicks).DefaultIfEmpty(-1).First();
            _hasTrialData = TrialSaveImport.HasTrialData(directory);
            _hasSpace = SaveStore.HasFreeImportSlot();
            _canContinue = SaveStore.AnySaveExists();
            _retryReadHistory = _entries.Any(e => e.State == TrialSaveImport.ImportState.ReadHistoryPending);
            // 窓は広がるだけ。縮めるのは DeleteTrialData が 0 に戻した時だけ
            _layoutRows = Mathf.Max(_layoutRows, Mathf.Min(PageSize, _visibleSlots.Length));
            _selectedSlot = _selectedKey == null ? -1 : Array.FindIndex(_entries, e => e.Key == _selectedKey);
            if (_selectedSlot < 0) ClearSelection();
            _page = Mathf.Clamp(_page, 0, PageCount - 1);
        }
    }
}
