/*
 * Builds and drives a paged save/load slot picker. Draw builds the chrome, mode tabs, page buttons
 * and accent rails. RefreshView then creates or recycles row widgets for the current page and
 * rebinds every button against the shared SaveSlotsState. Clicks and keys go through Request,
 * which either opens a row's confirmation tray or calls Execute. Execute queues a short delayed
 * dispatch on the _clock motion and calls onSave or onLoad only if the state revision still
 * matches. External save progress (BeginSave, ShowSaved, ShowError) and every state change end in
 * Changed, which refreshes the view while it exists and otherwise runs the caller's callback.
 */
using System;
using System.Collections.Generic;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    public sealed class SaveSlotsUi
    {
        /// <summary>
        /// Slot 0 sits above the paged rows, so page p holds slots p*PageSize+1 to (p+1)*PageSize,
        /// giving slots 1 to 15 over three pages.
        /// </summary>
        internal const int PageSize = 5;
        internal const int PageCount = 3;

        /// <summary>
        /// Each Image tracked here is recolored by ApplyAccent when the frame's save/load blend
        /// changes.
        /// </summary>
        private readonly List<Button> _pageButtons = new();
        private readonly List<Image> _buttonRims = new();
        /// <summary>
        /// Indexed by slot number, with one entry per SaveStore slot. An entry stays null until its
        /// page is shown, and off-page rows may be handed to other slots by EnsurePageRows.
        /// </summary>
        private readonly List<Row> _rows = new();
        private readonly SaveSlotsState _state = new();
        private Transform _viewRoot;
        private SlotMotion _clock;
        private SlotMotion _focusRail;
        private SlotMotion _pageUnderline;
        private SaveSlotFrameFx _frame;
        private TMP_Text _title;
        private TMP_Text _errorLabel;
        private Button _saveTab;
        private Button _loadTab;
        private Button _yesButton;
        private Button _noButton;
        /// <summary>
        /// The page rendered by the last RefreshView, compared with Page to detect a page turn and
        /// its direction.
        /// </summary>
        private int _drawnPage;
        /// <summary>
        /// The SaveWriteQueue completion revision seen at the last refresh; UpdateInput refreshes
        /// again when it moves.
        /// </summary>
        private int _drawnWriteRevision;
        private Font _font;
        private readonly bool _openInSave;
        private Action<int> _onSave;
        private Action<int> _onLoad;
        private Action _onChanged;
        private bool _confirmLoad;
        /// <summary>
        /// A queued dispatch that outlives a redraw: Draw re-queues it on the new clock using
        /// _pendingDue for the remaining delay.
        /// </summary>
        private Action _pendingAction;
        private float _pendingDue;
        /// <summary>
        /// The last SlotViewState read, which Available uses during play instead of rereading
        /// slots.
        /// </summary>
        private SlotViewState _snapshot;

        /// <summary>
        /// Rows stack 76 apart from y 140, with slot 0 at 140. Rows below an open confirmation drop
        /// by the tray's 64. Example: slot 7 is index (7-1)%5+1 = 2, so y = 140+152 = 292; with
        /// ConfirmSlot 6 it becomes 356.
        /// </summary>
        private float RowY(int slot) =>
            140 + (slot == 0 ? 0 : (slot - 1) % PageSize + 1) * 76 + (ConfirmSlot >= 0 && slot > ConfirmSlot ? 64 : 0);

        public void Draw(Transform root, Font font, bool allowSave, Action<int> onSave, Action<int> onLoad, Action onClose, Action onChanged = null, bool confirmLoad = false)
        {
            // The state is rebound only when no decision is queued; a pending dispatch is carried
            // into the new view below instead.
            if (_pendingAction == null) _state.Rebind();
            if (_clock != null) _clock.Cancel();
            _rows.Clear();
            // Null placeholders keep list indices equal to slot numbers; EnsurePageRows fills only
            // the shown page's slots.
            for (int i = 0; i < SaveStore.SlotCount; i++) _rows.Add(null);
            _font = font;
            _pageButtons.Clear();
            _buttonRims.Clear();
            _yesButton = _noButton = null;
            _state.Configure(allowSave, _openInSave);
            _onSave = onSave;
            _onLoad = onLoad;
            _onChanged = onChanged;
            _confirmLoad = confirmLoad;
            // From here on every widget is parented to the wrapper, which also becomes _viewRoot
            // so Changed knows a view is live.
            root = ModalFx.Wrap(root, "slots", 0f, -1f, false);
            _viewRoot = root;
            _clock = root.gameObject.AddComponent<SlotMotion>();
            // The remaining delay is clamped at zero. Example: due at 10.10 and redrawn at 10.05
            // gives 0.05 s; redrawn at 10.20 it runs at once.
            if (_pendingAction != null) _clock.Queue(_pendingAction, Mathf.Max(0f, _pendingDue - Time.unscaledTime));
            Ui.Curtain(root, 0.6f, true);
            var chrome = UiModal.Panel(root, 120f, 28f, 1040f, 664f, true);
            chrome.Rim.name = "SlotsFrame";
            _frame = chrome.Rim.gameObject.AddComponent<SaveSlotFrameFx>();
            _frame.Init(chrome.Rim, _state.SavingMode);
            // Lets the frame's mode transition recolor rims, rails and rows as it animates.
            _frame.AccentChanged = ApplyAccent;
            _title = Ui.Label(root, font, _state.SavingMode ? "セーブ" : "ロード", 144f, 36f, 700f, 36f, 26, Color.white, TextAnchor.UpperLeft);
            _title.name = "SlotsTitle";
            Button close = Ui.CloseButton(root, font, 1098f, 40f, 44f, null);
            TrackButtonRim(close);
            // Reset runs before onClose, so later Changed calls invoke their callbacks instead of
            // refreshing destroyed widgets.
            close.onClick.AddListener(() =>
            {
                if (!close.IsInteractable()) return;
                UiSfx.PlayClick();
                Reset();
                onClose?.Invoke();
            });
            // Without saving the tabs stay null, and RefreshView skips binding them.
            _saveTab = _loadTab = null;
            if (allowSave)
            {
                _saveTab = Ui.Button(root, font, "セーブ", 144f, 88f, 140f, 44f, null);
                _loadTab = Ui.Button(root, font, "ロード", 296f, 88f, 140f, 44f, null);
                TrackButtonRim(_saveTab);
                TrackButtonRim(_loadTab);
                _saveTab.gameObject.AddComponent<SlotMotion>().Entrance(0f);
                _loadTab.gameObject.AddComponent<SlotMotion>().Entrance(0.02f);
            }
            for (int page = 0; page < PageCount; page++)
            {
                // Page labels read "1〜5", "6〜10", "11〜15"; the Min caps the last label at
                // PageSize*PageCount.
                Button pageButton = Ui.Button(root, font, $"{page * PageSize + 1}〜{Mathf.Min((page + 1) * PageSize, PageSize * PageCount)}",
                    750 + page * 132, 88f, 120f, 44f, null);
                pageButton.name = "SlotPage";
                // The Focus child is hidden, but TrackButtonRim still finds it, so ApplyAccent
                // recolors it.
                pageButton.transform.Find("Focus").gameObject.SetActive(false);
                TrackButtonRim(pageButton);
                _pageButtons.Add(pageButton);
            }
            Image pageRail = Ui.Panel(root, Color.clear, 750f, 133f, 396f, 2f, false);
            pageRail.name = "SlotPageRail";
            // Buttons sit at 750+page*132 and are 120 wide. An underline 96 wide offset by 12
            // inside the rail at 750 is therefore centered under the button of the current page.
            Image underline = Ui.Panel(pageRail.transform, UiTheme.Gold, 12 + Page * 132, 0f, 96f, 2f, false);
            underline.name = "SlotPageUnderline";
            _pageUnderline = underline.gameObject.AddComponent<SlotMotion>();
            _focusRail = Ui.Panel(root, UiTheme.Gold, 138f, 140f, 3f, 70f, false).gameObject.AddComponent<SlotMotion>();
            _errorLabel = Ui.Label(root, font, "", 144f, 660f, 992f, 24f, 13, new Color(1f, 0.72f, 0.58f), TextAnchor.UpperLeft);
            // Setting this before the first RefreshView makes it look like no page turn, so rows
            // appear without page-slide motion.
            _drawnPage = Page;
            RefreshView();
        }

        private Row CreateRow(int slot)
        {
            var row = new Row();
            // Rows start 70 high; RefreshView grows the confirming row to 134 to reveal its tray.
            row.Button = UiModal.InvisibleButton(_viewRoot, "SlotRow", 138f, RowY(slot), 1004f, 70f, null, true);
            row.Button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Alternating faint stripes by slot parity; recycled rows get the same color again in
            // EnsurePageRows.
            row.Button.image.color = new Color(1f, 1f, 1f, slot % 2 == 0 ? 0.032f : 0.018f);
            // Clips the tray, placed at y 70, while the row is 70 high; growing the row to 134
            // uncovers it.
            row.Button.gameObject.AddComponent<RectMask2D>();
            row.Motion = row.Button.gameObject.AddComponent<SlotMotion>();
            row.Fx = row.Button.gameObject.AddComponent<SaveSlotRowFx>();
            row.Fx.AttachInput(row.Button.gameObject, true);
            // The shade spans the expanded 134 height so it covers the tray too.
            Image shade = Ui.Panel(row.Button.transform, Color.clear, 0f, 0f, 1004f, 134f, false);
            Image thumbFrame = Ui.Panel(row.Button.transform, new Color(0.14f, 0.13f, 0.17f), 12f, 5f, 106f, 60f, false);
            thumbFrame.gameObject.AddComponent<RectMask2D>();
            var placeholder = Ui.Label(thumbFrame.transform, _font, "—", 0f, 10f, 106f, 40f, 22, new Color(1f, 1f, 1f, 0.24f), TextAnchor.UpperLeft);
            placeholder.alignment = TextAlignmentOptions.Center;
            // The pivot is centered and anchored at (53,-30), the middle of the 106x60 frame, so
            // thumbnail transforms act about the center.
            RectTransform thumbPivot = Ui.Panel(thumbFrame.transform, Color.clear, 0f, 0f, 106f, 60f, false).rectTransform;
            thumbPivot.pivot = new Vector2(0.5f, 0.5f);
            thumbPivot.anchoredPosition = new Vector2(53f, -30f);
            Image thumbUnder = Ui.Panel(thumbPivot, Color.clear, 0f, 0f, 106f, 60f, false);
            Image thumbOver = Ui.Panel(thumbPivot, Color.clear, 0f, 0f, 106f, 60f, false);
            row.Name = Ui.Label(row.Button.transform, _font, SaveStore.SlotName(slot), 134f, 8f, 126f, 26f, 16, Color.white, TextAnchor.UpperLeft);
            row.Badge = Ui.Label(row.Button.transform, _font, "", 134f, 40f, 126f, 22f, 13, UiTheme.Gold, TextAnchor.UpperLeft);
            row.Title = Ui.Label(row.Button.transform, _font, "", 270f, 2f, 548f, 36f, 16, Color.white, TextAnchor.MiddleLeft);
            row.Title.textWrappingMode = TextWrappingModes.NoWrap;
            row.Title.overflowMode = TextOverflowModes.Ellipsis;
            row.Meta = Ui.Label(row.Button.transform, _font, "", 270f, 39f, 200f, 24f, 13, new Color(0.75f, 0.73f, 0.78f), TextAnchor.UpperLeft);
            row.Play = Ui.Label(row.Button.transform, _font, "", 484f, 39f, 334f, 24f, 13, new Color(0.75f, 0.73f, 0.78f), TextAnchor.UpperLeft);
            row.Meta.textWrappingMode = TextWrappingModes.NoWrap;
            row.Action = UiModal.InvisibleButton(row.Button.transform, "SlotAction", 838f, 12f, 150f, 46f, null, true);
            row.Action.navigation = new Navigation { mode = Navigation.Mode.None };
            row.Action.image.color = UiTheme.ButtonBg;
            row.ActionGroup = row.Action.gameObject.AddComponent<CanvasGroup>();
            row.ActionText = Ui.Label(row.Action.transform, _font, "", 0f, 0f, 150f, 46f, 16, Color.white, TextAnchor.UpperLeft);
            row.ActionText.alignment = TextAlignmentOptions.Center;
            Image actionOutline = Ui.RoundOutline(row.Action.transform, Color.clear, 0f, 0f, 150f, 46f, 6f, 1f, false);
            row.Fx.AttachInput(row.Action.gameObject, false);
            // The tray starts where the collapsed row ends (70) and is 64 high, matching RowY's 64
            // shift and the 134 expanded height.
            Image tray = Ui.Panel(row.Button.transform, Color.clear, 0f, 70f, 1004f, 64f, false);
            row.Tray = tray.gameObject.AddComponent<SlotMotion>();
            Ui.Panel(tray.transform, new Color(1f, 1f, 1f, 0.09f), 270f, 1f, 718f, 1f, false);
            row.Question = Ui.Label(tray.transform, _font, "", 270f, 10f, 398f, 24f, 13, UiTheme.Gold, TextAnchor.UpperLeft);
            row.Detail = Ui.Label(tray.transform, _font, "", 270f, 35f, 398f, 22f, 13, new Color(0.75f, 0.73f, 0.78f), TextAnchor.UpperLeft);
            // These labels are only defaults; RefreshView rewrites the question, detail and Yes
            // text for the current mode on every pass.
            row.Yes = Ui.Button(tray.transform, _font, "上書き保存", 680f, 12f, 144f, 44f, null);
            row.YesText = row.Yes.GetComponentInChildren<TMP_Text>();
            row.No = Ui.Button(tray.transform, _font, "やめる", 840f, 12f, 148f, 44f, null);
            TrackButtonRim(row.Yes);
            TrackButtonRim(row.No);
            row.Fx.Init(shade, row.Action.image, actionOutline, thumbPivot, thumbOver, thumbUnder, placeholder, row.Badge);
            return row;
        }

        private void EnsurePageRows(int previousPage)
        {
            // Fills a row for each slot on the current page that lacks one, preferring to take a
            // row from a slot that is not shown.
            for (int slot = 0; slot < _rows.Count; slot++)
            {
                if (!OnPage(slot) || _rows[slot] != null) continue;
                Row recycled = null;
                // The search starts at 1, so slot 0's row is never taken. Rows of previousPage are
                // skipped because RefreshView may still be sliding them out.
                for (int other = 1; other < _rows.Count; other++)
                {
                    if (_rows[other] == null || OnPage(other) || (other - 1) / PageSize == previousPage) continue;
                    recycled = _rows[other];
                    _rows[other] = null;
                    recycled.Fx.ResetSlot();
                    recycled.Button.gameObject.SetActive(false);
                    // Cleared so the recycled row's stale text is set directly instead of fading
                    // from another slot's data.
                    recycled.InfoBound = false;
                    recycled.Name.text = SaveStore.SlotName(slot);
                    recycled.Button.image.color = new Color(1f, 1f, 1f, slot % 2 == 0 ? 0.032f : 0.018f);
                    break;
                }
                _rows[slot] = recycled ?? CreateRow(slot);
                // New rows get a staggered entrance. Example: slot 7 is index 2, so it starts
                // after 0.04 s.
                if (recycled == null) _rows[slot].Motion.Entrance((slot == 0 ? 0 : (slot - 1) % PageSize + 1) * 0.02f);
                // Rows built during a page turn are left inactive; RefreshView treats them as
                // entering and passes them to Motion.Page.
                if (slot > 0 && previousPage != Page && recycled == null) _rows[slot].Button.gameObject.SetActive(false);
            }
        }

        private void RefreshView()
        {
            // pageDirection is +1 when moving to a later page and -1 otherwise; it is only used
            // when paged is true.
            bool paged = _drawnPage != Page;
            int pageDirection = Page > _drawnPage ? 1 : -1;
            int previousPage = _drawnPage;
            // Runs before _drawnPage is updated, so recycling still avoids the page being left.
            EnsurePageRows(previousPage);
            _drawnPage = Page;
            _frame.SetMode(_state.SavingMode);
            ApplyAccent(_frame.SavingBlend);
            _pageUnderline.To(new Vector2(12 + Page * 132, 0f), new Vector2(96f, 2f), UxTuning.SlotPageSec);
            SlotTextSwap.Set(_title, _state.SavingMode ? "セーブ" : "ロード");
            if (_saveTab != null)
            {
                Bind(_saveTab, () => SetMode(true, _onChanged));
                Bind(_loadTab, () => SetMode(false, _onChanged));
                _saveTab.interactable = _loadTab.interactable = !_state.Busy;
                Ui.SetButtonFocused(_saveTab, _state.SavingMode);
                Ui.SetButtonFocused(_loadTab, !_state.SavingMode);
            }
            // The snapshot is kept for Available, so key focus and clicks judge slots from the
            // same data the rows show.
            SlotViewState view = _snapshot = SlotViewState.Read(_state.SavedSlot, Application.isPlaying, Page);
            int latest = view.Latest;
            _yesButton = _noButton = null;
            for (int i = 0; i < _pageButtons.Count; i++)
            {
                int page = i;
                Bind(_pageButtons[i], () => SetPage(page));
                // Page switching is blocked while a write is busy or a confirmation tray is open.
                _pageButtons[i].interactable = !_state.Busy && ConfirmSlot < 0;
                Ui.SetButtonFocused(_pageButtons[i], i == Page);
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                int slot = i;
                Row row = _rows[i];
                if (row == null) continue;
                SlotViewState.Entry entry = view.Entries[i];
                GameSaveData data = entry.Data;
                if (!OnPage(i))
                {
                    // Rows of the page being left play their exit slide. Other off-page rows are
                    // hidden unless an exit slide is still running on them.
                    if (paged && i > 0 && (i - 1) / PageSize == previousPage) row.Motion.Page(false, pageDirection);
                    else if (!row.Motion.PageExiting) row.Button.gameObject.SetActive(false);
                    continue;
                }
                // Slot 0 never counts as entering, so it stays put across page turns.
                bool entering = paged && i != 0;
                if (!entering) row.Button.gameObject.SetActive(true);
                bool available = entry.Available(_state.SavingMode, i);
                bool confirming = ConfirmSlot == i;
                // A row is clickable only when its slot is usable in this mode, no confirmation is
                // open and nothing is busy.
                row.Button.interactable = row.Action.interactable = available && ConfirmSlot < 0 && !_state.Busy;
                // The action button hides while its tray is open and for slot 0 in save mode,
                // where manual saving is not offered.
                row.Action.gameObject.SetActive(!confirming && (!_state.SavingMode || i != 0));
                Ui.SetAlpha(row.ActionGroup, available ? 1f : 0.35f);
                Bind(row.Button, () => Request(slot));
                Bind(row.Action, () => Request(slot));
                // Text fades only when the row already showed info and is not sliding in; fresh or
                // recycled rows show it directly.
                bool fade = row.InfoBound && !entering;
                SlotInfoFade.Set(row.Title, entry.Title, fade);
                SlotInfoFade.Set(row.Meta, data?.savedAt ?? "", fade);
                SlotInfoFade.Set(row.Play, data != null ? "プレイ " + SaveStore.FormatPlayTime(data.playSeconds) : "", fade);
                row.InfoBound = true;
                SlotTextSwap.Set(row.ActionText, _state.SavingMode ? "ここに保存" : "ロード");
                row.Fx.SetAvailable(available && (ConfirmSlot < 0 || confirming));
                row.Fx.SetContextDimmed(ConfirmSlot >= 0 && !confirming);
                // With no data there is no thumbnail. In play it comes from
                // SaveThumbnailRepository, otherwise it is read straight from SaveStore.
                Sprite thumbnail = data == null ? null
                    : Application.isPlaying ? SaveThumbnailRepository.ReadForDisplay(i)
                    : SaveStore.ReadThumbSprite(i);
                // While an entry or its thumbnail read is still pending, the current thumbnail is
                // kept rather than blanked.
                if (!entry.Loading && (data == null || !Application.isPlaying || SaveThumbnailRepository.DisplayReady(i)))
                {
                    if (thumbnail == null && data != null && AdvProduct.IsRegistered)
                        thumbnail = AdvProduct.Current.SaveThumbnailFallback(data);
                    row.Fx.SetThumbnail(thumbnail);
                }
                // Slot 0 is always badged as autosave, adding "最新" when it is the latest. Other
                // slots get a badge only when latest.
                string badge = i == 0
                    ? (i == latest ? "自動保存・最新" : "自動保存専用")
                    : i == latest ? "最新のセーブ" : "";
                // The saved time is passed only for the slot just saved; -999 is given for the
                // rest.
                row.Fx.Badge(badge, i == _state.SavedSlot ? _state.SavedAt : -999f);
                // Every row moves to its RowY and the confirming row grows to 134, so rows below
                // it shift down by the same 64.
                row.Motion.To(new Vector2(138f, -RowY(i)), new Vector2(1004f, confirming ? 134 : 70), 0.14f);
                if (entering) row.Motion.Page(true, pageDirection);
                row.Tray.Fade(confirming ? 1 : 0);
                row.Yes.interactable = row.No.interactable = confirming && !_state.Busy;
                row.Question.text = _state.SavingMode ? "このスロットに上書き保存しますか？" : "このデータから再開しますか？";
                row.Detail.text = _state.SavingMode ? "現在のデータは置き換わります。" : "保存していない進行は失われます。";
                row.YesText.text = _state.SavingMode ? "上書き保存" : "ロード";
                // Yes commits the decision and No closes the tray through ConsumeEscape. Both are
                // rebound each pass with the current revision.
                Bind(row.Yes, () => Execute(slot, _onSave, _onLoad, _onChanged));
                Bind(row.No, () => ConsumeEscape(_onChanged));
                if (confirming)
                {
                    // Remembered so keyboard Confirm and ApplyFocus can reach the open tray's
                    // buttons.
                    _yesButton = row.Yes;
                    _noButton = row.No;
                }
            }
            _errorLabel.text = _state.Error ?? "";
            _drawnWriteRevision = SaveWriteQueue.CompletionRevision;
            ApplyFocus();
        }

        private void TrackButtonRim(Button button)
        {
            Image rim = button.transform.Find("Focus")?.GetComponent<Image>();
            if (rim != null) _buttonRims.Add(rim);
        }

        private void ApplyAccent(float savingBlend)
        {
            // Alphas come from the theme colors; only RGB is blended toward the save-mode color.
            // Example: savingBlend 0 gives the theme colors, 1 the save color, 0.5 halfway.
            Color saveColor = SaveSlotFrameFx.ModeColor(true);
            saveColor.a = UiTheme.ButtonFocusRim.a;
            Color rimColor = Color.Lerp(UiTheme.ButtonFocusRim, saveColor, savingBlend);
            foreach (Image rim in _buttonRims)
                if (rim != null) Ui.SetColor(rim, rimColor);
            saveColor.a = UiTheme.Gold.a;
            Color accent = Color.Lerp(UiTheme.Gold, saveColor, savingBlend);
            if (_focusRail != null) Ui.SetColor(_focusRail.GetComponent<Image>(), accent);
            if (_pageUnderline != null) Ui.SetColor(_pageUnderline.GetComponent<Image>(), accent);
            foreach (Row row in _rows) row?.Fx.SetAccent(accent);
        }

        public SaveSlotsUi(bool saving = true) => _openInSave = saving;
        internal int FocusRow { get => _state.Focus; set => _state.Focus = value; }
        internal int ConfirmSlot => _state.ConfirmSlot;
        internal void Confirm(int slot) => _state.SelectRequest(slot, true);
        internal int Page => _state.Page;
        public bool Saving => _state.SavingMode;

        public Action<string> BeginSave(int slot)
        {
            // The revision from BeginSave is captured so only the callback for this save can
            // complete it; a stale completion does not refresh.
            int revision = _state.BeginSave();
            Changed(null);
            return error =>
            {
                if (_state.CompleteSave(revision, slot, Time.unscaledTime, error)) Changed(null);
            };
        }

        public Action<ManualSaveResult> BeginSaveWithResult(int slot)
        {
            var complete = BeginSave(slot);
            // A null error means success. An unwritten slot uses SaveStore.SaveError. A written
            // slot with a system error reports the progress record, and any other failure reports
            // the image.
            return result => complete(result.Succeeded ? null
                : !result.Slot.SlotWritten ? SaveStore.SaveError
                : result.SystemError != null ? "セーブ本文は保存しましたが、進行記録を保存できませんでした。もう一度保存してください。"
                : "セーブ本文は保存しましたが、画像を保存できませんでした。もう一度保存してください。");
        }

        public void ShowSaved(int slot)
        {
            _state.ShowSaved(slot, Time.unscaledTime);
            Changed(null);
        }

        public void ShowError(string message)
        {
            _state.ShowError(message);
            Changed(null);
        }

        private void CancelDecision()
        {
            if (_clock != null) _clock.Cancel();
            _pendingAction = null;
        }

        public void Reset()
        {
            _state.Reset();
            CancelDecision();
            // Clearing _viewRoot makes later Changed calls invoke their callback instead of
            // refreshing widgets of a closed view.
            _errorLabel = null;
            _rows.Clear();
            _yesButton = _noButton = null;
            _viewRoot = null;
        }
        private void Changed(Action changed)
        {
            // With a live view only RefreshView runs and the callback is not invoked.
            if (_viewRoot != null) RefreshView();
            else changed?.Invoke();
        }
        public bool ConsumeEscape(Action changed)
        {
            // Returns false when no confirmation is open, leaving Escape to the caller.
            if (!_state.CancelConfirmation()) return false;
            CancelDecision();
            Changed(changed);
            return true;
        }
        internal void SetMode(bool saving, Action changed)
        {
            // The state may reject the switch, for example when saving is not allowed; any queued
            // decision is cancelled only on a real change.
            if (!_state.SetMode(saving, Available)) return;
            CancelDecision();
            Changed(changed);
        }

        private bool Available(int slot)
        {
            if (slot < 0 || slot >= SaveStore.SlotCount) return false;
            // In play with a snapshot the cached entry decides. Otherwise saving allows any slot
            // but 0, and loading needs readable game data.
            return Application.isPlaying && _snapshot != null
                ? _snapshot.Entries[slot].Available(_state.SavingMode, slot)
                : _state.SavingMode
                    ? slot != 0
                    : SaveSlotRepository.ReadGameForDisplay(slot) != null;
        }

        private bool OnPage(int slot) => _state.OnPage(slot);

        internal void SetPage(int page)
        {
            if (_state.SetPage(page)) Changed(_onChanged);
        }
        private void ApplyFocus()
        {
            for (int i = 0; i < _rows.Count; i++) _rows[i]?.Fx.Select(i == FocusRow);
            if (_focusRail != null)
            {
                // The rail hides when no row is focused or the focused slot is on another page.
                _focusRail.gameObject.SetActive(FocusRow >= 0 && OnPage(FocusRow));
                if (FocusRow >= 0) _focusRail.To(new Vector2(138f, -RowY(FocusRow)),
                    new Vector2(3f, 70f), 0.14f);
            }
            if (_yesButton != null) Ui.SetButtonFocused(_yesButton, _state.ConfirmYes);
            if (_noButton != null) Ui.SetButtonFocused(_noButton, !_state.ConfirmYes);
        }
        internal void MoveFocus(int direction)
        {
            int previousPage = Page;
            // A focus move may change pages; the view refreshes only then, but focus visuals
            // always update.
            _state.MoveFocus(direction, Available);
            if (previousPage != Page) Changed(_onChanged);
            ApplyFocus();
        }
        public void UpdateInput(Action changed)
        {
            // A non-short-circuit | so both repositories are pumped every call.
            bool refreshed = SaveSlotRepository.PumpDisplayRead()
                | SaveThumbnailRepository.PumpDisplayRead(Page);
            if (_viewRoot != null && refreshed) RefreshView();
            if (_viewRoot != null && _drawnWriteRevision != SaveWriteQueue.CompletionRevision) RefreshView();
            // Display reads and refreshes above still run while busy; only navigation is blocked.
            if (_state.Busy) return;
            bool left = UiInput.ArrowHorizontal < 0;
            bool right = UiInput.ArrowHorizontal > 0;
            bool up = UiInput.ArrowVertical < 0;
            bool down = UiInput.ArrowVertical > 0;
            if (ConfirmSlot >= 0)
            {
                // While a tray is open, left or right toggles between Yes and No, and Confirm
                // activates the highlighted one.
                if (left || right) { _state.ConfirmYes = !_state.ConfirmYes; ApplyFocus(); return; }
                if (UiInput.Confirm) Ui.Activate(_state.ConfirmYes ? _yesButton : _noButton);
                return;
            }
            // Left selects save mode and right selects load mode. Checks run in order, so one
            // input is handled per call.
            if (_state.AllowSave && (left || right)) { SetMode(left, changed); return; }
            if (up || down) { MoveFocus(down ? 1 : -1); return; }
            if (UiInput.PagePrevious) { SetPage(Page - 1); return; }
            if (UiInput.PageNext) { SetPage(Page + 1); return; }
            if (UiInput.Confirm && FocusRow >= 0 && FocusRow < _rows.Count) Ui.Activate(_rows[FocusRow]?.Button);
        }
        private void Request(int slot)
        {
            if (_state.Busy || !OnPage(slot)) return;
            // The slot is refreshed only when no writes are pending, and availability is then
            // rechecked from storage rather than the snapshot.
            if (!SaveStore.HasPendingWrites) SaveStore.RefreshSlot(slot);
            bool available = _state.SavingMode
                ? slot != 0
                : SaveSlotRepository.ReadGameForDisplay(slot) != null;
            if (!available) { Changed(null); return; }
            // Saving asks first only when the slot file already exists; loading asks only when
            // confirmLoad was given to Draw.
            bool confirm = _state.SavingMode
                ? SaveStore.SlotFileExists(slot)
                : _confirmLoad;
            if (confirm) { Confirm(slot); Changed(_onChanged); return; }
            _state.SelectRequest(slot, false);
            Execute(slot, _onSave, _onLoad, _onChanged);
        }
        internal void Execute(int slot, Action<int> onSave, Action<int> onLoad, Action changed)
        {
            // BeginDecision can refuse, for example a repeat while one is already underway.
            if (!_state.BeginDecision(slot)) return;
            int revision = _state.Revision;
            bool saving = _state.SavingMode;
            // The bounds check guards calls made after Reset cleared _rows.
            if (_rows.Count > slot) _rows[slot]?.Fx.Commit();
            Changed(null);
            Action Finish(int selected, bool performSave)
            {
                return () =>
                {
                    // The captured revision drops the dispatch if the state moved on before the
                    // delay ended. After a save, EndDispatch is called here; after a load it is
                    // not.
                    if (!_state.Dispatch(revision)) return;
                    _pendingAction = null;
                    if (performSave) { onSave?.Invoke(selected); _state.EndDispatch(); }
                    else onLoad?.Invoke(selected);
                    Changed(changed);
                };
            }
            // A 0.1 s delay runs only in play with UI motion enabled and a live clock; otherwise
            // the dispatch runs at once.
            if (Application.isPlaying && !GameSettings.ReduceUiMotion && _clock != null)
            {
                _pendingAction = Finish(slot, saving);
                _pendingDue = Time.unscaledTime + 0.1f;
                _clock.Queue(_pendingAction, 0.1f);
            }
            else Finish(slot, saving)();
        }

        private void Bind(Button button, Action action)
        {
            int revision = _state.Revision;
            // Removing old listeners keeps repeated refreshes from stacking them. The captured
            // revision makes clicks from before a revision change do nothing.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                if (revision != _state.Revision || !button.IsInteractable()) return;
                UiSfx.PlayClick();
                action();
            });
        }

        /// <summary>
        /// The widget bundle for one visible slot, moved between slots by EnsurePageRows. InfoBound
        /// tells RefreshView whether its text may fade.
        /// </summary>
        private sealed class Row
        {
            public Button Button, Action, Yes, No;
            public TMP_Text Name, Title, Meta, Play, Badge, ActionText, Question, Detail, YesText;
            public CanvasGroup ActionGroup;
            public SaveSlotRowFx Fx;
            public SlotMotion Motion, Tray;
            public bool InfoBound;
        }
    }
}
