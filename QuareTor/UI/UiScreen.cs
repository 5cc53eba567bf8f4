/*
 * Base class for screens that build their UI in code. EnsureBuilt creates a scaled overlay canvas
 * with two stacked layers, _root for content and ModalRoot above it. Subclasses call MarkDirty or
 * MarkModalDirty and call RebuildIfDirty from their own update: a full rebuild clears both layers
 * and runs Draw, while a modal rebuild clears only ModalRoot and runs DrawModals. Keyboard focus
 * is kept across rebuilds by item key through NavItem registrations, and HandleNavKeys moves or
 * activates. A settings or help overlay is drawn on the modal layer and opened and closed through
 * ModalFx under a per-instance key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>画面に重ねて開く窓。</summary>
    public enum ScreenOverlay { Settings, Help }

    /// <summary>
    /// 画面の土台。1280×720 のキャンバス（内容の _root と、その上の ModalRoot）を持ち、
    /// 汚れた層だけを描き直す。キー操作のフォーカスと、設定・操作説明の重ね窓もここで扱う。
    /// Start や Update は持たない（各画面が自分で宣言する）。
    /// </summary>
    public abstract class UiScreen : MonoBehaviour
    {
        /// <summary>
        /// A null _root means the canvas has not been built yet, and several methods use that as
        /// their guard.
        /// </summary>
        protected Transform _root;
        protected Font _font;
        protected Transform ModalRoot { get; private set; }
        /// <summary>
        /// keyboardNav controls both the focus look and whether HandleNavKeys does anything.
        /// </summary>
        protected bool keyboardNav;
        bool _dirty, _modalDirty;

        /// <summary>
        /// Used as the name of the created canvas object.
        /// </summary>
        protected abstract string CanvasName { get; }
        /// <summary>全体を描く。_root と ModalRoot は空にしてから呼ばれる。</summary>
        protected abstract void Draw();
        /// <summary>モーダル層だけを描く。</summary>
        protected virtual void DrawModals() => DrawActiveOverlay();

        protected void EnsureBuilt()
        {
            // Building is done at most once, so repeated calls are harmless.
            if (_root != null) return;
            var go = new GameObject(CanvasName, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // A match of 0.5 blends scaling by width and by height equally.
            scaler.matchWidthOrHeight = 0.5f;
            _root = Layer(go.transform, "Root");
            ModalRoot = Layer(go.transform, "ModalRoot");
            // One dynamic font is created per screen and shared by everything it draws.
            _font = Font.CreateDynamicFontFromOSFont("Arial", 16);
        }

        static Transform Layer(Transform canvas, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            // Both layers span the reference area; ModalRoot is created second, so it draws above
            // _root.
            Ui.PlaceTopLeft((RectTransform)go.transform, 0, 0, 1280, 720);
            return go.transform;
        }

        protected void MarkDirty() => _dirty = true;
        protected void MarkModalDirty() => _modalDirty = true;

        /// <summary>毎フレーム呼ばれる。組み立て前は何もしない。</summary>
        protected void RebuildIfDirty()
        {
            // Before the build, or with nothing dirty, this costs only the check.
            if (_root == null || !(_dirty || _modalDirty)) return;
            bool full = _dirty;
            // 描画中の Mark は次のフレームへ回す
            _dirty = _modalDirty = false;
            // Both paths redraw the modal layer, but a full rebuild runs only Draw, so anything on
            // ModalRoot must then come from Draw itself.
            Clear(ModalRoot);
            if (full)
            {
                Clear(_root);
                // Registrations are cleared so Draw can register them again, while _navKey
                // survives to restore focus.
                _navItems.Clear();
                Draw();
            }
            else DrawModals();
            // Runs after drawing so the focused item is found again by its key among the new
            // buttons.
            RefreshNavButtons();
        }

        // Destroy は次のフレーム末なので、先に外して検索から消す
        static void Clear(Transform layer)
        {
            // Children are removed from the last one back, so the indices stay valid while they
            // are detached.
            for (int i = layer.childCount - 1; i >= 0; i--)
            {
                var child = layer.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
        }

        protected void QuitApp() => Application.Quit();

        protected virtual void OnDestroy()
        {
            // Lets ModalFx drop any state stored under this screen's overlay key.
            ModalFx.Forget(OverlayKey);
        }

        // === キー操作のフォーカス ===

        readonly List<(Button button, string key, bool avoid)> _navItems = new List<(Button, string, bool)>();
        /// <summary>
        /// The working list: registered items that are interactable and active, or, without
        /// registrations, every interactable button under _root.
        /// </summary>
        readonly List<(Button button, string key, bool avoid)> _nav = new List<(Button, string, bool)>();
        /// <summary>
        /// The focused item's key, which outlives rebuilds so the focus can be found again.
        /// </summary>
        string _navKey;

        /// <summary>
        /// Indexes _nav; −1 means nothing is focused.
        /// </summary>
        protected int NavFocus { get; set; } = -1;
        /// <summary>一覧の順ではなく、画面上の位置で隣へ移る。</summary>
        protected virtual bool SpatialKeyboardNav => false;
        /// <summary>最初にフォーカスを受ける NavItem の鍵。</summary>
        protected virtual string PreferredNavKey => null;

        /// <summary>鍵つきでフォーカス対象に登録する。avoid は既定のフォーカスを受けない（削除など）。</summary>
        protected Button NavItem(Button b, string key, bool avoid = false)
        {
            // The button is returned so registration can wrap the creating call.
            _navItems.Add((b, key, avoid));
            return b;
        }

        protected void FocusNav(string key)
        {
            _navKey = key;
            RefreshNavButtons();
        }

        /// <summary>対象を集め直し、フォーカスの見た目を付け直す。NavItem がなければ _root の押せるボタン全部。</summary>
        protected void RefreshNavButtons()
        {
            _nav.Clear();
            if (_navItems.Count > 0)
            {
                foreach (var item in _navItems)
                    if (item.button != null && item.button.interactable && item.button.gameObject.activeInHierarchy) _nav.Add(item);
            }
            else if (_root != null)
            {
                // Fallback buttons have null keys, so focus can only be restored by key when
                // NavItem is used.
                foreach (var b in _root.GetComponentsInChildren<Button>())
                    if (b.interactable) _nav.Add((b, null, false));
            }
            // A key that is no longer present sets NavFocus to −1.
            if (_navKey != null) NavFocus = _nav.FindIndex(n => n.key == _navKey);
            for (int i = 0; i < _nav.Count; i++)
                Ui.SetButtonFocused(_nav[i].button, keyboardNav && i == NavFocus);
        }

        /// <summary>
        /// 上下（arrows なら矢印キーの上下左右）で移る。wrap で端から反対の端へ、shortcuts で数字キーの項目を押す。
        /// 決定キーはフォーカス中の項目を押す。移ったか押したら true。
        /// </summary>
        protected bool HandleNavKeys(bool wrap = false, bool shortcuts = false, bool arrows = false)
        {
            // With navigation off or no targets, no key is consumed.
            if (!keyboardNav || _nav.Count == 0) return false;
            int v = arrows ? UiInput.ArrowVertical : UiInput.Vertical;
            int h = arrows ? UiInput.ArrowHorizontal : 0;
            bool focused = NavFocus >= 0 && NavFocus < _nav.Count;
            if (v != 0 || h != 0)
            {
                // The first direction press with nothing focused only picks the default item
                // instead of moving.
                int next = !focused ? DefaultFocus()
                    : SpatialKeyboardNav ? Nearest(v != 0 ? new Vector2(0, v) : new Vector2(h, 0))
                    : Step(v != 0 ? v : h, wrap);
                // Nearest gives −1 when nothing lies that way, and a clamped Step at an edge
                // returns the same index; both report no move.
                if (next < 0 || next == NavFocus) return false;
                SetFocus(next);
                return true;
            }
            // Digit 1 maps to index 0, and digits beyond the list size are ignored.
            if (shortcuts && UiInput.Digit > 0 && UiInput.Digit <= _nav.Count)
            {
                SetFocus(UiInput.Digit - 1);
                Ui.Activate(_nav[NavFocus].button);
                return true;
            }
            // Submit only acts when something is focused.
            if (!focused || !UiInput.Submit) return false;
            Ui.Activate(_nav[NavFocus].button);
            return true;
        }

        void SetFocus(int index)
        {
            NavFocus = index;
            // Storing the key lets the focus survive the next rebuild.
            _navKey = _nav[index].key;
            for (int i = 0; i < _nav.Count; i++) Ui.SetButtonFocused(_nav[i].button, i == index);
        }

        int DefaultFocus()
        {
            // The preferred key is tried first, then the first item not marked avoid, then index
            // 0.
            int i = PreferredNavKey == null ? -1 : _nav.FindIndex(n => n.key == PreferredNavKey);
            if (i < 0) i = _nav.FindIndex(n => !n.avoid);
            return i < 0 ? 0 : i;
        }

        int Step(int dir, bool wrap)
        {
            int next = NavFocus + dir;
            // Example: with 5 items, focus 0 and dir −1, wrap gives 4, while clamping keeps 0.
            if (wrap) return (next + _nav.Count) % _nav.Count;
            return Mathf.Clamp(next, 0, _nav.Count - 1);
        }

        // dir は画面の向き（y は下が正）。進む向きの距離に横ずれを重く足した最小のもの。
        int Nearest(Vector2 dir)
        {
            // Example: moving down, an item 100 below and 30 to the side scores 100 + 60 = 160, so
            // one 150 straight below, scoring 150, wins; items 0.5 or less ahead are skipped.
            Vector2 from = NavPos(_nav[NavFocus].button);
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < _nav.Count; i++)
            {
                Vector2 d = NavPos(_nav[i].button) - from;
                float along = Vector2.Dot(d, dir);
                if (i == NavFocus || along <= 0.5f) continue;
                float score = along + 2f * Mathf.Abs(dir.x != 0 ? d.y : d.x);
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        // 画面上の中心（y は下が正）
        static Vector2 NavPos(Button b)
        {
            var c = new Vector3[4];
            ((RectTransform)b.transform).GetWorldCorners(c);
            // Corners 0 and 2 are bottom-left and top-right, so their average is the center; y is
            // negated so down is positive.
            return new Vector2(c[0].x + c[2].x, -(c[0].y + c[2].y)) * .5f;
        }

        // === 設定・操作説明の重ね窓 ===

        ScreenOverlay? _overlay;
        /// <summary>
        /// Set while the closing animation runs, so a second close request is ignored.
        /// </summary>
        bool _overlayClosing;
        int _helpPage;

        /// <summary>
        /// The instance ID keeps each screen's overlay state separate inside ModalFx.
        /// </summary>
        string OverlayKey => "overlay." + GetInstanceID();
        protected bool OverlayActive => _overlay != null;
        /// <summary>重ね窓を閉じたあとフォーカスを戻す UiReturnCue の ID。</summary>
        protected virtual string OverlayReturnCueId => "menu";
        /// <summary>設定窓に出す「ゲームを終了」。null ならボタンを出さない。</summary>
        protected virtual Action OverlayQuitGame => null;
        /// <summary>設定窓に出す「セーブデータを削除」。null ならボタンを出さない。</summary>
        protected virtual Action OverlayDeleteSaves => null;
        protected virtual string OverlayDataManagementLabel => null;
        /// <summary>設定窓に出すデータ管理のボタン。null ならボタンを出さない。</summary>
        protected virtual Action OverlayDataManagement => null;

        protected void OpenOverlay(ScreenOverlay which)
        {
            // Only one overlay can be open; opening another while one is open does nothing.
            if (_overlay != null) return;
            _overlay = which;
            // The help overlay always opens at its first page.
            _helpPage = 0;
            ModalFx.Opened(OverlayKey);
            MarkModalDirty();
        }

        /// <summary>閉じる演出のあとで then を呼ぶ。then がなければフォーカスを呼び出し元へ戻す。</summary>
        protected void CloseOverlayThen(Action then)
        {
            if (_overlay == null || _overlayClosing) return;
            _overlayClosing = true;
            ModalFx.Close(ModalRoot, OverlayKey, () =>
            {
                // 設定のあとは画面ごと描き直す（文字の大きさは組み立てのときに読まれる）
                if (_overlay == ScreenOverlay.Settings) MarkDirty(); else MarkModalDirty();
                // Settings closing also sets _dirty, so the following rebuild is a full one.
                _overlay = null;
                _overlayClosing = false;
                if (then != null) then();
                else UiReturnCue.Request(_root, OverlayReturnCueId);
            }, then != null);
        }

        void CloseOverlay() => CloseOverlayThen(null);

        /// <summary>重ね窓が開いている間の入力。Esc で閉じる。</summary>
        protected void HandleOverlayInput()
        {
            // Cancel covers Esc, Backspace and pad B.
            if (UiInput.Cancel) CloseOverlay();
        }

        protected void DrawActiveOverlay()
        {
            if (_overlay == null) return;
            // The overlay is drawn inside the container that ModalFx.Wrap returns for this
            // screen's key.
            var root = ModalFx.Wrap(ModalRoot, OverlayKey);
            if (_overlay == ScreenOverlay.Help)
                DrawHelpOverlay(root, _helpPage, page => { _helpPage = page; MarkModalDirty(); }, CloseOverlay);
            else DrawSettingsOverlay(root);
        }

        /// <summary>
        /// Draws nothing by default, so help stays empty unless a subclass overrides it.
        /// </summary>
        protected virtual void DrawHelpOverlay(Transform root, int page, Action<int> setPage, Action close) { }

        /// <summary>
        /// Panel width and the height of one settings row.
        /// </summary>
        const float SetW = 760f, SetRowH = 34f;

        void DrawSettingsOverlay(Transform root)
        {
            var rows = SettingRows();
            // Example: 13 rows give 70 + 442 + 76 = 588, so y = (720 − 588) / 2 = 66.
            float h = 70f + rows.Length * SetRowH + 76f;
            float x = (1280f - SetW) * .5f, y = (720f - h) * .5f;
            // Clicking outside the panel closes the overlay.
            UiModal.Backdrop(root, "OverlayCurtain", 0.6f, CloseOverlay);
            UiModal.Panel(root, x, y, SetW, h, true);
            Ui.Label(root, _font, "設定", x, y + 16f, SetW, 30f, 22, new Color(1f, 0.92f, 0.7f), TextAnchor.MiddleCenter);
            float ry = y + 62f;
            foreach (var (label, value, step) in rows)
            {
                Ui.Label(root, _font, label, x + 60f, ry, 260f, SetRowH - 4f, 16, new Color(0.92f, 0.9f, 0.86f), TextAnchor.MiddleLeft);
                var text = Ui.Label(root, _font, value(), x + 330f, ry, 220f, SetRowH - 4f, 16, new Color(0.92f, 0.9f, 0.86f), TextAnchor.MiddleCenter);
                // 変えた値はその場で保存され、表示の文字だけ書き換える
                Ui.Button(root, _font, "－", x + 570f, ry, 56f, SetRowH - 4f, () => { step(-1); text.text = value(); }).name = label + "－";
                // Buttons are named after the row label so each one can be found by name.
                Ui.Button(root, _font, "＋", x + 640f, ry, 56f, SetRowH - 4f, () => { step(1); text.text = value(); }).name = label + "＋";
                ry += SetRowH;
            }
            var buttons = new List<(string, Action)>();
            if (OverlayQuitGame != null) buttons.Add(("ゲームを終了", OverlayQuitGame));
            if (OverlayDeleteSaves != null) buttons.Add(("セーブデータを削除", OverlayDeleteSaves));
            if (OverlayDataManagement != null) buttons.Add((OverlayDataManagementLabel, OverlayDataManagement));
            // Close is always present and always last.
            buttons.Add(("閉じる", CloseOverlay));
            // Example: four buttons give (760 − 80 − 36) / 4 = 161 each, with 12 between them.
            float bw = (SetW - 80f - 12f * (buttons.Count - 1)) / buttons.Count, bx = x + 40f;
            foreach (var (label, action) in buttons)
            {
                var b = Ui.Button(root, _font, label, bx, y + h - 60f, bw, 42f, action);
                Ui.SetFontSize(b, 16);
                bx += bw + 12f;
            }
        }

        // GameSettings の設定ひとつにつき一行：名前、いまの値、一段下げる／上げる
        static (string, Func<string>, Action<int>)[] SettingRows() => new (string, Func<string>, Action<int>)[]
        {
            ("全体の音量", () => Pct(GameSettings.MasterVolume), d => GameSettings.SetMasterVolume(Step(GameSettings.MasterVolume, d, .1f))),
            ("BGMの音量", () => Pct(GameSettings.BgmVolume), d => GameSettings.SetBgmVolume(Step(GameSettings.BgmVolume, d, .1f))),
            ("効果音の音量", () => Pct(GameSettings.SeVolume), d => GameSettings.SetSeVolume(Step(GameSettings.SeVolume, d, .1f))),
            ("ボイスの音量", () => Pct(GameSettings.VoiceVolume), d => GameSettings.SetVoiceVolume(Step(GameSettings.VoiceVolume, d, .1f))),
            ("ボイス", () => OnOff(GameSettings.VoiceEnabled), d => GameSettings.SetVoiceEnabled(d > 0)),
            ("文字の速さ", () => GameSettings.TextSpeedScale.ToString("0.##") + "倍", d => GameSettings.SetTextSpeedScale(Step(GameSettings.TextSpeedScale, d, .25f))),
            ("オートの待ち時間", () => (GameSettings.AutoWaitIndex + 1) + " / " + GameSettings.AutoWaitScales.Length, d => GameSettings.SetAutoWaitIndex(GameSettings.AutoWaitIndex + d)),
            ("オート", () => OnOff(GameSettings.DialogueAuto), d => GameSettings.SetDialogueAuto(d > 0)),
            ("文字の大きさ", () => GameSettings.ReadingSizeLabels[GameSettings.ReadingSizeIndex], d => GameSettings.SetReadingSizeIndex(GameSettings.ReadingSizeIndex + d)),
            ("ウィンドウの濃さ", () => Pct(GameSettings.WindowOpacity), d => GameSettings.SetWindowOpacity(Step(GameSettings.WindowOpacity, d, .1f))),
            ("CGの表示", () => GameSettings.CgDisplayLabels[GameSettings.CgDisplayIndex], d => GameSettings.SetCgDisplayIndex(GameSettings.CgDisplayIndex + d)),
            ("光の強さ", () => Pct(GameSettings.FlashScale), d => GameSettings.SetFlashScale(Step(GameSettings.FlashScale, d, .1f))),
            ("動きを減らす", () => OnOff(GameSettings.ReduceUiMotion), d => GameSettings.SetReduceUiMotion(d > 0)),
        };

        /// <summary>
        /// Snaps to the grid and steps once; for example 0.73 with +1 and unit 0.1 gives round(8.3)
        /// · 0.1 = 0.8.
        /// </summary>
        static float Step(float value, int dir, float unit) => Mathf.Round(value / unit + dir) * unit;
        /// <summary>
        /// Example: 0.8 becomes "80%".
        /// </summary>
        static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";
        static string OnOff(bool on) => on ? "オン" : "オフ";
    }
}
