/*
 * Shows the trial-version saves that can be carried into the full game, and offers actions on
 * them. Rows come from `_entries` through the index list `_visibleSlots`, shown four per page. The
 * screen can delete all trial data after a confirmation, retry saving read history, and open a
 * detail text viewer. When no product slot is free, a management modal lists manual product saves
 * so one can be deleted. The fields `_manageOpen`, `_confirmDelete`, `DetailsOpen` and `_working`
 * decide which branch of `Update` gets input and whether `CanAct` allows actions. Each modal
 * closes through `ModalFx.Close`, whose callback clears its flags, moves focus back and calls
 * `MarkDirty` so `Draw` rebuilds the screen from the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareTor.Data;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static QuareTor.UI.Ui;

namespace Pocket
{
    /// <summary>タイトル画面から開く試遊版セーブ引き継ぎ画面。</summary>
    public sealed partial class TrialImportScreen : PocketScreen
    {
        /// <summary>
        /// Button captions. `Draw` chooses the primary button's text from `ImportLabel`,
        /// `ShowSelectedLabel` and `ContinueLabel`, depending on the selection and `_canContinue`.
        /// </summary>
        internal const string DeleteLabel = "体験版のデータを削除する";
        internal const string ImportLabel = "引き継ぐ";
        internal const string RetryLabel = "読んだ記録を再保存";
        internal const string ContinueLabel = "つづきから";
        internal const string ManageLabel = "製品版のセーブを整理";
        internal const string ShowSelectedLabel = "選択したデータを表示";
        internal const string ConfirmDeleteLabel = "体験版のデータを削除";
        /// <summary>
        /// `_manageOpen` holds while the management modal is shown and `_manageClosing` during its
        /// close animation. `_manageNavBound` records whether the initial focus moves have run
        /// since the navigation was last reset.
        /// </summary>
        bool _manageOpen, _manageClosing, _manageNavBound;
        int _managePage;
        string _manageError;
        /// <summary>
        /// Filled by `ReadProductSlots` with one entry per readable manual product slot. It is
        /// cleared and rebuilt on every read.
        /// </summary>
        readonly List<SaveStore.ManualSlotDeletion> _productSlots = new List<SaveStore.ManualSlotDeletion>();
        readonly UiNavigation _manageNav = new UiNavigation();
        /// <summary>
        /// Slot number whose row regains focus after a product delete is cancelled; -1 means no
        /// such row.
        /// </summary>
        int _manageReturnSlot = -1;
        /// <summary>
        /// While this is non-null, the management modal shows the delete confirmation for this slot
        /// instead of the list.
        /// </summary>
        SaveStore.ManualSlotDeletion _deleteProduct;
        const int ManagePageSize = 5;
        /// <summary>
        /// `_entries` is indexed by trial slot. `_visibleSlots` holds indices into `_entries` in
        /// display order, and `_page` pages over `_visibleSlots`.
        /// </summary>
        TrialSaveImport.Entry[] _entries = Array.Empty<TrialSaveImport.Entry>();
        int[] _visibleSlots = Array.Empty<int>();
        int _page = 0, _selectedSlot = -1;
        const int PageSize = 4;
        string _selectedKey = null, _message = null, _detail = null;
        Color _messageColor;
        /// <summary>
        /// `_working` is set for the length of each synchronous save operation, so input and
        /// repeated calls are refused until it ends.
        /// </summary>
        bool _retryReadHistory, _hasTrialData, _hasSpace, _confirmDelete, _deleteClosing, _deleteNavBound, _working;
        readonly UiNavigation _deleteNav = new UiNavigation();
        string _detailsTitle, _detailsBody, _detailsReturnKey;
        bool _detailsClosing;
        ScrollRect _detailsScroller;
        /// <summary>
        /// Normalized vertical scroll position, where 1 is the top. It is kept here because
        /// `DrawDetails` creates a new `ScrollRect` on every redraw.
        /// </summary>
        float _detailsScroll = 1f;
        bool _orderInitialized;
        bool _canContinue;
        int _latestSlot = -1;
        /// <summary>
        /// Row count used to size the window. `DeleteTrialData` resets it to 0; the layout
        /// properties still allow at least one row height.
        /// </summary>
        int _layoutRows;

        internal bool ManagementOpen => _manageOpen;
        internal bool DeleteConfirmOpen => _confirmDelete;
        internal bool ProductDeleteConfirmOpen => _deleteProduct != null;
        internal int SelectedSlot => _selectedSlot;
        internal int VisibleCount => _visibleSlots.Length;
        internal int Page => _page;
        /// <summary>
        /// Ceiling division with a floor of one page. For example, 9 visible entries give (9+3)/4 =
        /// 3 pages, and 0 entries give 1.
        /// </summary>
        internal int PageCount => Mathf.Max(1, (_visibleSlots.Length + PageSize - 1) / PageSize);
        internal bool DetailsOpen => _detailsTitle != null;
        /// <summary>
        /// The same ceiling rule for the management list, at five rows per page: 6 saves give 2
        /// pages.
        /// </summary>
        int ManagePages => Mathf.Max(1, (_productSlots.Count + ManagePageSize - 1) / ManagePageSize);
        /// <summary>
        /// False while gameplay is paused, a screen transition is running, any modal is open or a
        /// save operation is in progress.
        /// </summary>
        bool CanAct => !GameplayPaused && !PocketScreen.TransitionBusy && !_confirmDelete && !DetailsOpen && !_manageOpen && !_working;
        void OpenManagement() { _ = CanAct; }
        /// <summary>
        /// Checks manual slots 1 through 15 and keeps each one that `InspectManualSlotForDeletion`
        /// returns. If several slots report errors, the last one is kept.
        /// </summary>
        void ReadProductSlots()
        {
            _productSlots.Clear();
            _manageError = null;
            for (var slot = 1; slot < 16; slot++)
            {
                string error;
                var save = SaveStore.InspectManualSlotForDeletion(slot, out error);
                if (save != null) _productSlots.Add(save);
                if (error != null) _manageError = error;
            }
            // Keeps the page valid if the list shrank. For example, page index 2 with 6 saves (2
            // pages) is clamped to 1.
            _managePage = Mathf.Clamp(_managePage, 0, ManagePages - 1);
        }
        /// <summary>
        /// Clearing the bound flag makes `DrawManagement` apply the initial focus moves again on
        /// its next draw.
        /// </summary>
        void ResetManagementNav() { _manageNav.Reset(); _manageNavBound = false; }
        /// <summary>
        /// Ignores out-of-range pages, the current page, and any page change while closing or
        /// confirming. A new page forgets the return slot, so focus starts fresh.
        /// </summary>
        void ManagePage(int page) { if (_manageClosing || _deleteProduct != null || page < 0 || page >= ManagePages || page == _managePage) return; _managePage = page; _manageReturnSlot = -1; ResetManagementNav(); MarkModalDirty(); }
        void UpdateManagement()
        {
            if (PrepareScreenFrame() || _manageClosing || _working) return;
            // Cancel first backs out of a pending product delete, and only closes the modal when
            // no delete is pending.
            if (UiInput.Cancel) { if (_deleteProduct != null) CancelProductDelete(); else CloseManagement(); return; }
            if (_deleteProduct == null && UiInput.PageNext) { ManagePage(_managePage + 1); return; }
            if (_deleteProduct == null && UiInput.PagePrevious) { ManagePage(_managePage - 1); return; }
            _manageNav.Handle();
        }
        /// <summary>
        /// The close callback clears the modal state and re-reads entries, since a freed slot can
        /// end the full state. Focus goes to "manage" if slots are still full, otherwise to
        /// "primary".
        /// </summary>
        void CloseManagement() { if (!_manageOpen || _manageClosing || _working) return; _manageClosing = true; ModalFx.Close(ModalRoot, "trialImport.manage", () => { _manageOpen = _manageClosing = false; _deleteProduct = null; RefreshEntries(); FocusNav(Full ? "manage" : "primary"); MarkDirty(); }); }
        /// <summary>
        /// Remembers the slot so that cancelling returns focus to its row on the list page.
        /// </summary>
        void ConfirmProductDelete(SaveStore.ManualSlotDeletion slot) { if (!_manageOpen || _manageClosing || _working || _deleteProduct != null) return; _deleteProduct = slot; _manageReturnSlot = slot.Slot; ResetManagementNav(); MarkModalDirty(); }
        void CancelProductDelete() { _deleteProduct = null; ResetManagementNav(); MarkModalDirty(); }
        /// <summary>
        /// Deletes synchronously while `_working` is set. On success it sets a success message and
        /// closes the modal. On failure it keeps the modal open, re-reads the list and shows the
        /// error.
        /// </summary>
        void DeleteProductSlot()
        {
            if (_deleteProduct == null || _working || _manageClosing) return;
            _working = true;
            string error;
            try { error = SaveStore.DeleteManualSlot(_deleteProduct); }
            finally { _working = false; }
            _deleteProduct = null;
            if (error == null) { _message = "製品版の空き枠を用意しました。"; _detail = null; _messageColor = UiTheme.Good; CloseManagement(); }
            else { ReadProductSlots(); _manageError = error; ResetManagementNav(); MarkModalDirty(); }
        }
        void DrawManagement()
        {
            var modal = ModalFx.Wrap(ModalRoot, "trialImport.manage");
            if (_deleteProduct != null)
            {
                StyleButton(UiX.Confirm(modal, _font, "製品版の「" + SlotLabel(_deleteProduct.Slot) + "」を削除しますか？", "選んだ製品版セーブと予備データを削除します。\nこの操作は元に戻せません。\n他のセーブ・体験版データ・既読情報・設定は残ります。", "このセーブを削除", DeleteProductSlot, CancelProductDelete, "キャンセル", true, width: 700f, noteHeight: 84f), new Color(0.42f, 0.12f, 0.1f));
            }
            else
            {
                UiModal.Backdrop(modal, "ProductSavesBack", 0.45f, CloseManagement);
                UiModal.Panel(modal, 240f, 86f, 800f, 548f, true);
                Label(modal, _font, ManageLabel, 272f, 108f, 650f, 36f, 22, UiTheme.TextNormal);
                CloseButton(modal, _font, 972f, 106f, 44f, CloseManagement);
                Label(modal, _font, "不要なセーブを選択", 272f, 156f, 736f, 26f, 15, SecondaryText);
                // Rows on the current page. For example, page index 1 skips 5 saves and takes the
                // next 5.
                var rows = _productSlots.Skip(_managePage * ManagePageSize).Take(ManagePageSize).ToArray();
                for (var i = 0; i < rows.Length; i++)
                {
                    var save = rows[i];
                    var row = Button(modal, _font, "", 272f, 198f + i * 62f, 736f, 56f, () => ConfirmProductDelete(save));
                    // Hides the button's own caption, because two separate text lines are drawn on
                    // the row instead.
                    row.GetComponentInChildren<TMP_Text>().gameObject.SetActive(false);
                    // Tags the row with its product slot number.
                    row.gameObject.AddComponent<TrialProductRow>().Slot = save.Slot;
                    var slotLabel = SlotLabel(save.Slot);
                    SingleLine(row.transform, slotLabel + "　" + (save.Label ?? "読み込めないデータ"), 16f, 2f, 704f, 28f, 16, UiTheme.TextNormal);
                    var savedAt = save.SavedAt ?? "保存日時不明";
                    SingleLine(row.transform, savedAt, 16f, 30f, 704f, 23f, 13, SecondaryText);
                }
                if (_productSlots.Count == 0) Label(modal, _font, "整理できる手動セーブはありません", 272f, 270f, 736f, 50f, 20, SecondaryText, TextAnchor.MiddleCenter);
                // Copies `i` into `page` so each button's closure keeps its own page index. The
                // current page gets an outline.
                for (var i = 0; i < ManagePages; i++) { var page = i; var pageButton = Button(modal, _font, (i + 1).ToString(), 550f + i * 64f, 516f, 56f, 32f, () => ManagePage(page)); if (i == _managePage) RoundOutline(pageButton.transform, ImportAccent, 0f, 0f, 56f, 32f, 8f, 1f); }
                Label(modal, _font, _manageError ?? "選んだセーブだけを削除します。", 272f, 558f, 736f, 50f, 13, _manageError == null ? SecondaryText : UiTheme.Danger);
            }
            _manageNav.Bind(modal);
            // On first bind the navigation moves once. After a cancelled delete whose slot is
            // found at index k on this page, it moves k+2 times; for example, row index 2 gives 4
            // moves.
            if (!_manageNavBound) { var moves = _deleteProduct == null && _manageReturnSlot >= 0 ? _productSlots.Skip(_managePage * ManagePageSize).Take(ManagePageSize).ToList().FindIndex(s => s.Slot == _manageReturnSlot) : -1; for (var i = 0; i < (moves >= 0 ? moves + 2 : 1); i++) _manageNav.Move(1); _manageNavBound = true; }
        }
        static Color ImportAccent => TitleScreen.ImportTextColor;
        static Color SecondaryText => new Color(0.74f, 0.72f, 0.76f);
        static Color RowMetaText => new Color(0.82f, 0.8f, 0.84f);
        static Color SelectedBackground => new Color(0.2f, 0.16f, 0.11f);
        /// <summary>
        /// With 4 rows, `WindowHeight` = 320+304 = 624 and `WindowY` = (720-624)/2 = 48. Then
        /// `PagesY` = 48+118+304 = 470, `StatusY` = 514 and `FooterY` = 578.
        /// </summary>
        float WindowHeight => 320f + Mathf.Max(1, _layoutRows) * 76f;
        float WindowY => (720f - WindowHeight) * .5f;
        float PagesY => WindowY + 118f + Mathf.Max(1, _layoutRows) * 76f;
        float StatusY => PagesY + 44f;
        float FooterY => StatusY + 64f;
        /// <summary>
        /// Rebuilds the whole screen under `_root` from the current fields, then draws any open
        /// modal on top.
        /// </summary>
        protected override void Draw()
        {
            NightBackdrop(_root);
            UiModal.Panel(_root, 150f, WindowY, 980f, WindowHeight, true);
            Label(_root, _font, "体験版から引き継ぐ", 182f, WindowY + 24f, 820f, 36f, 22, UiTheme.TextNormal);
            NavItem(CloseButton(_root, _font, 1062f, WindowY + 22f, 44f, Back), "close");
            var hasImportable = _entries.Any(e => e.State == TrialSaveImport.ImportState.Ready);
            if (hasImportable) Label(_root, _font, "引き継ぐセーブを選択", 182f, WindowY + 72f, 916f, 26f, 15, SecondaryText);
            // Draws up to four rows of the current page. Page 1 draws positions 4 to 7 of
            // `_visibleSlots` and stops early when the list runs out.
            for (var i = 0; i < PageSize; i++)
            {
                var slot = _page * PageSize + i;
                if (slot >= _visibleSlots.Length) break;
                DrawEntry(_visibleSlots[slot], WindowY + 112f + i * 76f);
            }
            if (_visibleSlots.Length == 0) Label(_root, _font, "体験版のセーブデータがありません", 182f, WindowY + 112f, 916f, 70f, 20, SecondaryText, TextAnchor.MiddleCenter);
            DrawPages();
            Panel(_root, UiTheme.GoldAt(.18f), 182f, StatusY - 8f, 916f, 1f);
            DrawStatus();
            if (hasImportable) Label(_root, _font, "製品版の空き枠へ保存", 182f, FooterY, 340f, 46f, 13, SecondaryText, TextAnchor.MiddleLeft);
            // With a selection off the current page the label is "show selected", with one on the
            // page it is "import". With no selection it is "continue" when `_canContinue` is set,
            // otherwise "import".
            var primaryLabel = Selected != null ? SelectionVisible ? ImportLabel : ShowSelectedLabel : _canContinue ? ContinueLabel : ImportLabel;
            var action = NavItem(Button(_root, _font, primaryLabel, 858f, FooterY, 240f, 46f, PrimaryAction), "primary");
            // The longer "show selected" caption gets a smaller font.
            SetFontSize(action, primaryLabel == ShowSelectedLabel ? 16 : 20);
            action.interactable = false;
            UiReturnCue.Bind(action, "trialImport.primary");
            SetColor(action.GetComponentInChildren<TMP_Text>(), action.interactable ? ImportAccent : SecondaryText);
            if (action.interactable)
            {
                StyleButton(action, SelectedBackground);
                RoundOutline(action.transform, ImportAccent, 0f, 0f, 240f, 46f, 9f, 1f);
                SetButtonEmphasis(action, true);
            }
            // The delete button is at least 280 wide, or wider if its label needs it. Its right
            // edge sits at 842, leaving a gap before the primary button at 858.
            var deleteWidth = Mathf.Max(280f, PillWidth(_font, DeleteLabel, 16));
            var delete = NavItem(Button(_root, _font, DeleteLabel, 842f - deleteWidth, FooterY, deleteWidth, 46f, OpenDeleteConfirm), "delete", true);
            // Enabled only while trial data exists and no operation is running.
            delete.interactable = _hasTrialData && !_working;
            StyleButton(delete, new Color(.42f, .12f, .1f));
            var deleteLabel = delete.GetComponentInChildren<TMP_Text>();
            SetFontSize(delete, 16);
            SetColor(deleteLabel, delete.interactable ? new Color(.98f, .64f, .6f) : SecondaryText);
            if (delete.interactable) RoundOutline(delete.transform, new Color(.8f, .28f, .24f), 0f, 0f, deleteWidth, 46f, 9f, 1f);
            UiReturnCue.Bind(delete, "trialImport.delete");
            DrawModals();
        }
        /// <summary>
        /// Draws one trial entry as a row at height `y`. The text, the imported badge, the status
        /// tag and the optional details button all depend on the entry's state.
        /// </summary>
        void DrawEntry(int slot, float y)
        {
            var entry = _entries[slot];
            var ready = entry.State == TrialSaveImport.ImportState.Ready;
            var selected = _selectedSlot == slot;
            var row = Round(_root, UiTheme.ButtonBg, 182f, y, 916f, 70f, 8f).transform;
            row.gameObject.AddComponent<TrialImportRow>().Slot = slot;
            if (selected)
            {
                Panel(row, ImportAccent, 0f, 8f, 4f, 54f, false).name = "SelectionStrip";
                RoundOutline(row, ImportAccent, 0f, 0f, 916f, 70f, 8f, 1f);
            }
            // Unavailable entries show a red placeholder name, and their meta line shows only the
            // slot label.
            var invalid = entry.State == TrialSaveImport.ImportState.Unavailable;
            var name = invalid ? "読み込めないデータ" : SaveLabel(entry);
            var nameSize = invalid ? 16 : 20;
            SingleLine(row, name, 64f, 4f, 640f, 34f, nameSize, invalid ? UiTheme.Danger : selected ? ImportAccent : UiTheme.TextNormal);
            var meta = invalid ? SlotLabel(slot) : SlotLabel(slot) + "　" + (string.IsNullOrWhiteSpace(entry.Source.savedAt) ? "保存日時不明" : entry.Source.savedAt);
            SingleLine(row, meta, 64f, 39f, 640f, 23f, 13, RowMetaText);
            // An entry with a destination but not completed gets the "read history not saved"
            // note. Otherwise the latest slot gets the "latest" tag, and other entries get none.
            string status = !entry.Completed && entry.Destination >= 0 ? "読んだ記録は未保存" : slot == _latestSlot ? "最新" : null;
            // Text is treated as long when the entry is invalid, a line contains a newline, or a
            // line is wider than 640. Long text adds a details button.
            var longText = invalid || TooWide(name, 640f, nameSize) || TooWide(meta, 640f, 13);
            // The badge is shown once the entry is completed or has a destination. It sits higher
            // (17) when a status or long text shares the row, and is centered (35) otherwise.
            if (entry.Completed || entry.Destination >= 0) DrawImportedBadge(row, longText || status != null ? 17 : 35);
            if (status != null) Label(row, _font, status, 704f, longText || entry.Destination >= 0 ? 4f : 19f, entry.Destination >= 0 ? 152f : 192f, 26f, 13, ImportAccent, TextAnchor.MiddleRight);
            if (longText)
            {
                // For invalid entries the body is a generic message when `Source` is null,
                // otherwise `entry.Error`. For valid entries it is name plus meta. The key
                // "detail.N" lets focus return to this button.
                var info = NavItem(Button(_root, _font, "詳細", 1006f, y + (entry.Completed || status != null ? 36f : 19f), 76f, 30f, () => OpenDetails(SlotLabel(slot), invalid ? entry.Source == null ? "セーブデータを読み込めませんでした。" : entry.Error : name + "\n\n" + meta, "detail." + slot)), "detail." + slot);
                SetFontSize(info, 13);
                RoundOutline(info.transform, UiTheme.GoldAt(.25f), 0f, 0f, 76f, 30f, 8f, 1f);
            }
        }
        /// <summary>
        /// Draws a green dot with a check mark made of two rotated bars. Coordinates grow downward,
        /// so y is negated for placement and the angle is negated for rotation.
        /// </summary>
        static void DrawImportedBadge(Transform row, float y)
        {
            var badge = Dot(row, UiTheme.Good, 882f, y, 26f);
            void Stroke(Vector2 from, Vector2 to)
            {
                // Each bar is pivoted at its left end, placed at `from` and as long as the
                // distance to `to`. For example, (11,18) to (20,8) gives delta (9,-10), atan2 ≈
                // -48°, so the bar is rotated +48°.
                var delta = to - from;
                var line = Panel(badge.transform, new Color(.06f, .2f, .09f), 0f, 0f, delta.magnitude, 2.5f, false);
                line.rectTransform.pivot = new Vector2(0f, .5f);
                line.rectTransform.anchoredPosition = new Vector2(from.x, -from.y);
                line.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }
            badge.name = "ImportedBadge"; Stroke(new Vector2(6f, 13f), new Vector2(11f, 18f)); Stroke(new Vector2(11f, 18f), new Vector2(20f, 8f));
        }
        /// <summary>
        /// Slot 0 is labelled as the autosave; other slots use `SaveStore`'s name.
        /// </summary>
        static string SlotLabel(int slot) => slot == 0 ? "オートセーブ" : SaveStore.SlotName(slot);
        static string SaveLabel(TrialSaveImport.Entry entry) => string.IsNullOrWhiteSpace(entry.Source?.label) ? "体験版のセーブデータ" : entry.Source.label;
        /// <summary>
        /// Null or empty text never counts as too wide. A newline always counts, because
        /// `SingleLine` does not wrap.
        /// </summary>
        bool TooWide(string text, float width, int size) => !string.IsNullOrEmpty(text) && (text.Contains("\n") || Ui.TextWidth(_font, text, Ui.Fs(size), FontStyle.Normal) > width);
        /// <summary>
        /// Draws one unwrapped line that is cut off with an ellipsis when it overflows.
        /// </summary>
        TMP_Text SingleLine(Transform root, string value, float x, float y, float w, float h, int size, Color color)
        { var text = Label(root, _font, value, x, y, w, h, size, color); text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Ellipsis; return text; }
        void DrawPages()
        {
            // Shows the item range. For example, with 9 items, page index 1 shows "5～8 / 9件" and
            // page index 2 shows "9～9 / 9件".
            if (_visibleSlots.Length > 0) Label(_root, _font, (_page * PageSize + 1) + "～" + Mathf.Min((_page + 1) * PageSize, _visibleSlots.Length) + " / " + _visibleSlots.Length + "件", 898f, PagesY, 200f, 32f, 13, SecondaryText, TextAnchor.MiddleRight);
            if (PageCount <= 1) return;
            // Centers the page buttons: each is 56 wide with an 8 gap, so the total is
            // PageCount*64-8. For 3 pages the total is 184 and `pageX` = 548.
            var pageX = (1280f - PageCount * 64f + 8f) * .5f;
            for (var i = 0; i < PageCount; i++) { var chosen = i; var page = NavItem(Button(_root, _font, (i + 1).ToString(), pageX + i * 64f, PagesY, 56f, 32f, () => ChangePage(chosen)), "page." + i); StyleButton(page, Color.clear); if (i == _page) Panel(page.transform, UiTheme.Gold, 12f, 29f, 32f, 2f).name = "SelectedPage"; }
        }
        void DrawStatus()
        {
            // The full state overrides the message, the pending read history comes next, and "all
            // imported" is shown only when no message is set.
            var title = _message; var detail = _detail; var color = _messageColor;
            if (Full)
            {
                title = "製品版のセーブ枠に空きがありません。";
                detail = _message == null ? "不要な製品版セーブを整理できます。" : _message + (_detail == null ? "" : " ／ " + _detail);
                // After an import completes while slots are full, only the text before the first
                // '／' in `_detail` is kept.
                if (_message == "引き継ぎ完了" || _message == "セーブの引き継ぎ完了") detail = "保存済み：" + _detail.Split('／')[0].Trim();
                color = UiTheme.Danger;
            }
            else if (_retryReadHistory)
            {
                title ??= "セーブは保存済み・再開できます。";
                detail ??= "読んだ文章の記録を再保存してください。";
                color = UiTheme.Gold;
            }
            else if (title == null && _visibleSlots.Length > 0 && _visibleSlots.All(i => _entries[i].Completed)) { title = "すべて引き継ぎ済みです。"; color = UiTheme.Good; }
            if (title == null) return;
            // The text width shrinks to leave room for the buttons: 452 when both the manage and
            // retry buttons show, 684 when one shows, 916 when neither does.
            var width = Full && _retryReadHistory ? 452f : (Full || _retryReadHistory) ? 684f : 916f;
            // A pending retry, or text that does not fit, reserves 84 for a details button. The
            // body then adds the full text, plus an explanation when the retry is pending.
            if (_retryReadHistory || TooWide(title, width, 15) || TooWide(detail, width, 13))
            {
                width -= 84f;
                var body = title + "\n\n" + detail + (_retryReadHistory ? "\n\nセーブ本体は製品版に保存済みです。\n読んだ文章の記録が未保存のため、既読スキップの対象が一部引き継がれていません。\n再保存してもセーブ枠は増えません。" : "");
                SetFontSize(NavItem(Button(_root, _font, "詳細", 182f + width + 8f, StatusY + 4f, 76f, 42f, () => OpenDetails("引き継ぎの詳細", body)), "status.details"), 13);
            }
            SingleLine(_root, title, 182f, StatusY, width, 26f, 15, color);
            SingleLine(_root, detail ?? "", 182f, StatusY + 30f, width, 23f, 13, SecondaryText);
            // The manage button moves left to 650 when the retry button takes the 882 position.
            if (Full) SetFontSize(NavItem(Button(_root, _font, ManageLabel, _retryReadHistory ? 650 : 882, StatusY + 6f, 216f, 42f, OpenManagement), "manage"), 16);
            if (_retryReadHistory) SetFontSize(NavItem(Button(_root, _font, RetryLabel, 882, StatusY + 6f, 216f, 42f, RetryReadHistory), "retry"), 16);
        }
        /// <summary>
        /// The slot-picker modal is always passed to the shared drawer. After it, at most one of
        /// management, details or delete confirmation is drawn, in that order of priority.
        /// </summary>
        protected override void DrawModals()
        {
            base.DrawModals();
            DrawSlotsModal(false, null, OnLoadSlot);
            if (_manageOpen) { DrawManagement(); return; }
            if (DetailsOpen) { DrawDetails(); return; }
            if (!_confirmDelete) return;
            var modal = ModalFx.Wrap(ModalRoot, "trialImport.delete");
            // Counts for the warning lines. Each non-empty line adds 28 to the note height.
            var unresolved = _entries.Count(e => e.State == TrialSaveImport.ImportState.Ready);
            var historyMissing = _entries.Count(e => e.State == TrialSaveImport.ImportState.ReadHistoryPending);
            var extra = (unresolved > 0 ? "未引き継ぎのセーブ：" + unresolved + "件\n" : "") + (historyMissing > 0 ? "読んだ記録が未保存：" + historyMissing + "件\n" : "");
            StyleButton(UiX.Confirm(modal, _font, "体験版のデータをすべて削除しますか？", extra + "体験版のセーブ・既読情報・プレイ時間・設定を削除します。\nこの操作は元に戻せません。\n製品版のデータと、引き継いだセーブは残ります。", ConfirmDeleteLabel, DeleteTrialData, CloseDeleteConfirm, "キャンセル", true, width: 700f, noteHeight: 84f + (unresolved > 0 ? 28f : 0f) + (historyMissing > 0 ? 28f : 0f)), new Color(.42f, .22f, .2f));
            _deleteNav.Bind(modal);
            // The delete dialog's navigation moves once, only on its first bind after opening.
            if (!_deleteNavBound) { _deleteNav.Move(1); _deleteNavBound = true; }
        }
        /// <summary>
        /// Measures the body at width 644 and clamps the viewport height to 80–346; the panel is
        /// the viewport plus 114, centered vertically. For example, content 500 high gives viewport
        /// 346, panel 460 and `panelY` 130.
        /// </summary>
        void DrawDetails()
        {
            var modal = ModalFx.Wrap(ModalRoot, "trialImport.details");
            UiModal.Backdrop(modal, "DetailsBack", 0.45f, CloseDetails);
            // The content is created first so the text can be measured before the panel size is
            // known; it is moved into the viewport later.
            var content = new GameObject("DetailsContent", typeof(RectTransform)); content.transform.SetParent(modal, false);
            var bodyText = Label(content.transform, _font, _detailsBody, 0f, 0f, 644f, 346f, 15, UiTheme.TextNormal);
            var contentHeight = bodyText.GetPreferredValues(_detailsBody, 644f, float.PositiveInfinity).y + 12f;
            var viewportHeight = Mathf.Clamp(contentHeight, 80f, 346f);
            var panelHeight = viewportHeight + 114f;
            var panelY = (720f - panelHeight) * .5f;
            UiModal.Panel(modal, 280f, panelY, 720f, panelHeight, true);
            Label(modal, _font, _detailsTitle, 312f, panelY + 26f, 590f, 36f, 22, UiTheme.TextNormal);
            CloseButton(modal, _font, 932f, panelY + 20f, 44f, CloseDetails);
            var viewport = Panel(modal, UnityEngine.Color.clear, 312f, panelY + 78f, 656f, viewportHeight, true);
            viewport.gameObject.AddComponent<RectMask2D>();
            content.transform.SetParent(viewport.transform, false);
            // The content is at least as tall as the viewport, so short text stays pinned to the
            // top.
            var contentY = Mathf.Max(viewportHeight, contentHeight);
            PlaceTopLeft(bodyText.rectTransform, 0f, 0f, 644f, contentY);
            PlaceTopLeft((RectTransform)content.transform, 0f, 0f, 656f, contentY);
            _detailsScroller = viewport.gameObject.AddComponent<ScrollRect>();
            _detailsScroller.viewport = viewport.rectTransform;
            _detailsScroller.content = (RectTransform)content.transform;
            _detailsScroller.horizontal = false;
            _detailsScroller.movementType = ScrollRect.MovementType.Clamped;
            _detailsScroller.scrollSensitivity = 30f;
            _detailsScroller.inertia = false;
            // Restores the saved position after the rebuild. The listener keeps `_detailsScroll`
            // current as the user scrolls.
            _detailsScroller.verticalNormalizedPosition = _detailsScroll;
            _detailsScroller.onValueChanged.AddListener(_ => { _detailsScroll = _detailsScroller.verticalNormalizedPosition; });
            // The scrollbar is added only when the text overflows the viewport.
            if (contentHeight > viewportHeight)
            {
                var track = Panel(modal, UiTheme.GoldAt(.1f), 972f, panelY + 78f, 10f, viewportHeight, true);
                track.name = "DetailsScrollbar";
                var scrollbar = track.gameObject.AddComponent<Scrollbar>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                var handle = Round(track.transform, UiTheme.GoldAt(.65f), 0f, 0f, 10f, 40f, 4f, true);
                handle.rectTransform.offsetMin = handle.rectTransform.offsetMax = Vector2.zero;
                scrollbar.handleRect = handle.rectTransform;
                scrollbar.targetGraphic = handle;
                _detailsScroller.verticalScrollbar = scrollbar;
                // Sets the scrollbar's starting value without firing its change event.
                scrollbar.SetValueWithoutNotify(_detailsScroll);
            }
        }
        /// <summary>
        /// Opens the detail viewer scrolled to the top. `returnKey` is the navigation item that
        /// gets focus back when the viewer closes.
        /// </summary>
        void OpenDetails(string title, string body, string returnKey = "status.details")
        {
            if (!CanAct) return;
            _detailsTitle = title; _detailsBody = body; _detailsScroll = 1f; _detailsReturnKey = returnKey;
            ModalFx.Opened("trialImport.details");
            MarkModalDirty();
        }
        void CloseDetails()
        {
            if (!DetailsOpen || _detailsClosing) return;
            _detailsClosing = true;
            // After the close animation, focus goes back to the item that opened the viewer.
            ModalFx.Close(ModalRoot, "trialImport.details", () => { _detailsTitle = _detailsBody = null; _detailsClosing = false; FocusNav(_detailsReturnKey); MarkDirty(); });
        }
        protected override bool SpatialKeyboardNav => true;
        protected override string PreferredNavKey => "primary";
        protected override string SlotsReturnCueId => "trialImport.primary";
        /// <summary>
        /// Null when nothing is selected or the index is outside `_entries`.
        /// </summary>
        TrialSaveImport.Entry Selected => _selectedSlot >= 0 && _selectedSlot < _entries.Length ? _entries[_selectedSlot] : null;
        /// <summary>
        /// True only when the selected slot is among the entries on the current page.
        /// </summary>
        bool SelectionVisible => _visibleSlots.Skip(_page * PageSize).Take(PageSize).Contains(_selectedSlot);
        /// <summary>
        /// The product slots are full and at least one entry is still ready to import.
        /// </summary>
        bool Full => !_hasSpace && _entries.Any(e => e.State == TrialSaveImport.ImportState.Ready);
        protected override string CanvasName => "TrialImportCanvas";
        void Start() { RefreshEntries(); BeginScreen("enter.trialImport", nav: true); }
        /// <summary>
        /// Re-reads entries when the app regains focus, because save files can change meanwhile. It
        /// skips this while leaving or working.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused || _root == null || _leaving || _working) return;
            RefreshEntries();
            MarkDirty();
        }
        void Update()
        {
            if (_manageOpen) { UpdateManagement(); return; }
            // In the viewer, Cancel or Submit closes it. Each arrow step moves the scroll by 0.12
            // and the page keys count as 4 steps (0.48). The value is subtracted from the
            // position, where 1 is the top, so PageNext scrolls toward the bottom.
            if (DetailsOpen) { if (PrepareScreenFrame() || _detailsClosing) return; if (UiInput.Cancel || UiInput.Submit) { CloseDetails(); return; } if (_detailsScroller != null) { var vertical = UiInput.ArrowVertical; if (UiInput.PageNext) vertical = 4; else if (UiInput.PagePrevious) vertical = -4; if (vertical != 0) _detailsScroller.verticalNormalizedPosition = Mathf.Clamp01(_detailsScroll - vertical * .12f); } return; }
            if (_confirmDelete) { if (PrepareScreenFrame() || _deleteClosing || _working) return; if (UiInput.Cancel) { CloseDeleteConfirm(); return; } _deleteNav.Handle(); return; }
            // The shared handler takes this frame's input first; it is given `OnLoadSlot` for the
            // slot-picker modal.
            if (UpdateCommon(false, null, OnLoadSlot) || _working) return;
            if (UiInput.Cancel) { Back(); return; }
            HandleNavKeys(arrows: true);
        }
        void ClearSelection() { _selectedSlot = -1; _selectedKey = null; }
        internal void SelectSlot(int slot) { _ = CanAct; }
        /// <summary>
        /// Accepts only valid pages other than the current one, then focuses that page's button.
        /// </summary>
        internal void ChangePage(int page) { if (CanAct && page != _page && page >= 0 && page < PageCount) { _page = page; FocusNav("page." + page); MarkDirty(); } }
        void SetMessage(string message, string detail, Color color) { _message = message; _detail = detail; _messageColor = color; MarkDirty(); }
        void ImportSelected() { _ = CanAct; }
        /// <summary>
        /// Entries are refreshed before the message is set, so the retry state and status shown
        /// match the files.
        /// </summary>
        void RetryReadHistory()
        {
            if (!CanAct || !_retryReadHistory) return;
            _working = true;
            try
            {
                var error = TrialSaveImport.RetryReadHistory(TrialSaveImport.DirectoryPath);
                RefreshEntries();
                if (error == null) SetMessage("読んだ記録を保存しました。", null, UiTheme.Good);
                else SetMessage("読んだ記録を保存できませんでした。", error, UiTheme.Danger);
            }
            finally { _working = false; }
        }
        /// <summary>
        /// Resetting the navigation lets `DrawModals` apply the initial focus move again.
        /// </summary>
        void OpenDeleteConfirm() { if (CanAct && _hasTrialData) { _confirmDelete = true; _deleteNavBound = false; _deleteNav.Reset(); ModalFx.Opened("trialImport.delete"); MarkModalDirty(); } }
        /// <summary>
        /// Focus returns to the delete button while trial data remains, otherwise to the primary
        /// button.
        /// </summary>
        void CloseDeleteConfirm() { if (!_confirmDelete || _deleteClosing) return; _deleteClosing = true; ModalFx.Close(ModalRoot, "trialImport.delete", () => { _confirmDelete = _deleteClosing = false; FocusNav(_hasTrialData ? "delete" : "primary"); UiReturnCue.Request(_root, "trialImport.delete"); MarkDirty(); }); }
        /// <summary>
        /// Checks the guards again because it runs from a dialog button. It resets the layout rows,
        /// page and selection, since the old indices may no longer match the refreshed entries.
        /// </summary>
        void DeleteTrialData()
        {
            if (!_confirmDelete || _deleteClosing || _working || GameplayPaused || PocketScreen.TransitionBusy) return;
            _working = true;
            try
            {
                var error = TrialSaveImport.DeleteAll(TrialSaveImport.DirectoryPath);
                _layoutRows = 0;
                RefreshEntries();
                _page = 0; ClearSelection();
                if (error == null) SetMessage("体験版のデータを削除しました。", "製品版のデータは残っています。", UiTheme.Good);
                else SetMessage("一部の体験版データを削除できませんでした。", "体験版を終了してから、もう一度お試しください。", UiTheme.Danger);
                CloseDeleteConfirm();
            }
            finally { _working = false; }
        }
        /// <summary>
        /// Marks the screen as leaving only when `Flow.ToTitle` reports success.
        /// </summary>
        void Back() { if (CanAct && Flow.ToTitle(gameObject, near: true)) _leaving = true; }
        void PrimaryAction()
        {
            if (!CanAct) return;
            FocusNav("primary");
            // A selection that is off the current page jumps to its page. For example, index 6 in
            // `_visibleSlots` gives page 6/4 = 1, and the selected row gets focus.
            if (Selected != null && !SelectionVisible) { ChangePage(Array.IndexOf(_visibleSlots, _selectedSlot) / PageSize); FocusNav("row." + _selectedSlot); return; }
            // With a selection on the page the action imports it. With no selection it opens the
            // slot picker, but only when continuing is possible.
            if (Selected != null) ImportSelected(); else if (_canContinue) OpenSlots(false);
        }
        /// <summary>
        /// A successful load marks the screen as leaving. A failed load shows the error in the slot
        /// picker.
        /// </summary>
        void OnLoadSlot(int slot)
        {
            if (_leaving) return;
            var error = SaveLoad.LoadSlot(slot, gameObject);
            if (error == null) _leaving = true; else Slots?.ShowError(error);
        }
    }
}
