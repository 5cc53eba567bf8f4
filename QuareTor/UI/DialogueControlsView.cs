/*
 * Builds and updates the dialogue screen's row of control pills, the status badges below them, and
 * a small pop-up panel for choosing the CG display mode. Draw lays the pills out from right to
 * left and keeps each pill's CanvasGroup in _pillGroups. Clicks do not act directly: they raise
 * flags on the shared DialogueRequests object. Per-frame calls to ApplyVisibility, ApplyFf,
 * ApplyModes and ApplyBadge compare cached lit flags and indices with the current settings and
 * restyle only when something has changed. OpenCgMenu and CloseCgMenu build and remove the panel
 * through ModalFx under CgMenuKey, and Reset drops the cached references before the next Draw.
 */
using System.Collections.Generic;
using QuareTor.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// 会話画面の操作ピル（メニュー・履歴・CG表示・UIオフ・スキップ・早送り・オート）と
    /// 状態バッジ（オート再生中／スキップ中／早送り中、もう一度きく）を描く。
    /// </summary>
    internal sealed class DialogueControlsView
    {
        private Button _ffPill;
        private Button _skipPill;
        private Button _autoPill;
        private Button _cgPill;
        /// <summary>
        /// CgDisplayIndex last written into the CG pill's label. Reset sets it to -1, which differs
        /// from any real array index, so the next ApplyCgPill after a Draw rewrites the label.
        /// </summary>
        private int _cgPillIndex = -1;
        /// <summary>
        /// These three fields record the background style last applied to each toggle pill, so the
        /// Apply methods call StyleButton only when the state flips.
        /// </summary>
        private bool _ffLit;
        private bool _skipLit;
        private bool _autoLit;
        /// <summary>
        /// Quiet flag from the latest ApplyVisibility. While it is set, label swaps, badge fades
        /// and mark counts are applied instantly instead of animated.
        /// </summary>
        private bool _quiet;
        private bool _badgeShiftKnown;
        /// <summary>
        /// Current vertical offset of the main badge, eased toward the row shift computed in
        /// ApplyBadge. While _badgeShiftKnown is false, the next ApplyBadge snaps to the target.
        /// </summary>
        private float _badgeShift;
        private bool _visibilityKnown;
        private bool _interactive;
        private readonly List<CanvasGroup> _pillGroups = new();
        /// <summary>
        /// Per-pill fade level, indexed like _pillGroups. Draw creates seven pills, so this array
        /// has to stay at least as long as the pill list.
        /// </summary>
        private readonly float[] _pillAlpha = new float[7];
        /// <summary>
        /// Seconds since the pills last turned interactive, which drives the staggered fade-in. It
        /// starts at 1, and Reset puts it back to 1.
        /// </summary>
        private float _restoreElapsed = 1f;
        /// <summary>
        /// Fades pills in and out. On a restore, each pill i waits i × ReadingControlStaggerSec
        /// before moving. On a hide, every pill moves by dt at the same time. A full 0→1 move takes
        /// ReadingControlFadeSec of counted time.
        /// </summary>
        internal void ApplyVisibility(float alpha, bool interactive, bool quiet, float dt = 0f)
        {
            // True only on the frame quiet switches on, not on the frame it switches off.
            bool quietChanged = quiet && !_quiet;
            _quiet = quiet;
            bool initial = !_visibilityKnown;
            // The restore timer restarts only on a false→true change after the first call. The
            // very first call snaps instead of staggering.
            if (!initial && interactive && !_interactive) _restoreElapsed = 0;
            _visibilityKnown = true; _interactive = interactive;
            // Keeping the previous value lets each frame count only its own slice of time past a
            // pill's start delay.
            float before = _restoreElapsed;
            _restoreElapsed += dt;
            for (int i = 0; i < _pillGroups.Count; i++)
            {
                CanvasGroup g = _pillGroups[i];
                if (g == null) continue;
                // With stagger S: if before is S and the timer reaches 3S this frame, pill 2
                // (delay 2S) gets 3S − 2S = S of movement. Pill 3 (delay 3S) gets max(0, 3S − 3S)
                // = 0 and has not started.
                float amount = interactive
                    ? Mathf.Max(0, _restoreElapsed - Mathf.Max(before, i * UxTuning.ReadingControlStaggerSec))
                    : dt;
                // The first call takes the caller's alpha directly, and quiet mode jumps straight
                // to 0 or 1. Otherwise the value steps toward the target, and the 0.001 floor
                // keeps a zero fade time from dividing by zero.
                _pillAlpha[i] = initial ? alpha : quiet ? (interactive ? 1 : 0)
                    : Mathf.MoveTowards(_pillAlpha[i], interactive ? 1 : 0,
                        amount / Mathf.Max(0.001f, UxTuning.ReadingControlFadeSec));
                // The caller's alpha caps each pill, so an outer fade dims every pill regardless
                // of its own progress.
                Ui.SetAlpha(g, Mathf.Min(alpha, _pillAlpha[i]));
                g.blocksRaycasts = g.interactable = interactive;
                // Every pill object carries a UiButtonHoverFx, since Draw's Pill helper relies on
                // it too. DialoguePillTextFx exists only on pills with a non-empty label, so the
                // menu pill has none; hence the null-conditional call.
                g.GetComponent<UiButtonHoverFx>().SetReadingResponse(quiet);
                g.GetComponent<DialoguePillTextFx>()?.SetQuiet(quiet);
                // On the entering frame only, each DialogueTextFx under the pill gets one Tick of
                // 0.12.
                if (quietChanged) foreach (DialogueTextFx fx in g.GetComponentsInChildren<DialogueTextFx>()) fx.Tick(0.12f);
            }
        }
        /// <summary>
        /// Clears hover and press feedback on every pill and on both badges. OpenCgMenu calls this
        /// before showing its panel.
        /// </summary>
        internal void ResetInteraction()
        {
            foreach (CanvasGroup g in _pillGroups) if (g != null)
            {
                g.GetComponent<UiButtonHoverFx>().ResetFeedback();
                g.GetComponent<DialoguePillTextFx>()?.ResetFeedback();
            }
            if (_badgeRt != null) _badgeRt.GetComponent<UiButtonHoverFx>().ResetFeedback();
            if (_voiceBadgeRt != null) _voiceBadgeRt.GetComponent<UiButtonHoverFx>().ResetFeedback();
        }
        internal void PulseVoice() { DialogueReplayFx.Pulse(_voiceBadgeRt); }
        /// <summary>
        /// Before Draw, or after Reset, _badgeRt is null and the pulse is skipped.
        /// </summary>
        internal void PulseAuto() { if (_badgeRt != null) _badgeRt.GetComponent<UiButtonHoverFx>().Pulse(); }

        /// <summary>CG画像の表示方式を小さく並べる一時パネルが開いているか。</summary>
        public bool CgMenuOpen { get; private set; }

        /// <summary>
        /// CloseCgMenu looks the panel up under _root by CgMenuName, while ModalFx calls use the
        /// key.
        /// </summary>
        internal const string CgMenuKey = "dialogue.cgmenu";
        internal const string CgMenuName = "Modal_" + CgMenuKey;

        /// <summary>
        /// 1行ぶんの押下面の高さ（44）。パネルは上下に <see cref="CgMenuPad"/> ぶん広く取る。
        /// </summary>
        private const float CgMenuBtnH = 44f;
        /// <summary>
        /// CgMenuGap is the space between option buttons; CgMenuPad is the margin between the panel
        /// edge and the option row.
        /// </summary>
        private const float CgMenuGap = 6f;
        private const float CgMenuPad = 8f;
        private Transform _root;
        private Font _font;
        private DialogueRequests _requests;
        /// <summary>CGボタンの右端。一時パネルをボタンの真下に揃えて開く。</summary>
        private float _cgPillRight;
        /// <summary>CGボタン直下の一時パネルの選択中の示し。</summary>
        private UiSelectionGlide _cgMenuMarker;
        /// <summary>
        /// Option index the marker was last moved to. -1 makes the next ApplyCgMenu move it
        /// whatever the setting is.
        /// </summary>
        private int _cgMenuIndex = -1;
        /// <summary>実際に選んで閉じたときだけCGボタンへの戻りを示す。</summary>
        private bool _cgConfirmed;
        /// <summary>1項目ぶんの送り幅。</summary>
        private float _cgMenuStep;

        /// <summary>
        /// CGボタンの表示文。どのキーで開くかはタッチでは無意味なので省く。
        /// </summary>
        private static string CgPillLabel()
            => (UiInputProfile.Touch ? "CG：" : "CG(C)：") + GameSettings.CgDisplayLabels[GameSettings.CgDisplayIndex];

        /// <summary>
        /// どの表示方式でも同じ位置・幅にする。選ぶたびにボタン列が詰め直しに
        /// なると、触っている指の下から次の操作が動いてしまうのを抑える。
        /// </summary>
        private static float CgPillWidth(Font font)
        {
            float w = 0f;
            string head = UiInputProfile.Touch ? "CG：" : "CG(C)：";
            // The widest "head + label" over all display modes becomes the CG pill's fixed width.
            foreach (string label in GameSettings.CgDisplayLabels)
                w = Mathf.Max(w, Ui.PillWidth(font, head + label));
            return w;
        }
        /// <summary>
        /// Drops cached references and flags so the next Draw starts from scratch, and tells
        /// ModalFx to forget the CG panel key. It does not destroy any scene objects itself.
        /// </summary>
        public void Reset()
        {
            _ffPill = null;
            _skipPill = null;
            _autoPill = null;
            _cgPill = null;
            _pillGroups.Clear();
            _badgeShiftKnown = false;
            _visibilityKnown = false;
            _restoreElapsed = 1f;
            _cgConfirmed = false;
            _autoMarks = null;
            _ffLit = false;
            _skipLit = false;
            _autoLit = false;
            _cgPillIndex = -1;
            CgMenuOpen = false;
            _cgMenuMarker = null;
            _cgMenuIndex = -1;
            _root = null;
            _font = null;
            _requests = null;
            ModalFx.Forget(CgMenuKey);
            _badgeGroup = null;
            _badgeLabel = null;
            _badgeMarks = null;
            _badgeRt = null;
            _voiceBadgeGroup = null;
            _voiceBadgeRt = null;
            _voiceBadgeClicked = null;
        }
        /// <summary>
        /// Places a button whose right edge sits at right, then moves right leftward past it plus
        /// PillGap. For example, with right = 1200 and w = 84, the next pill ends at 1116 −
        /// PillGap.
        /// </summary>
        private static Button DrawPill(Transform root, Font font, string label, string name, ref float right, System.Action onClick, bool on = false, float fixedW = 0f)
        {
            // 右端から左へ順に積む。
            float w = fixedW > 0f ? fixedW : Ui.PillWidth(font, label);
            Button b = Ui.PillButton(root, font, label, right - w, DialogueChrome.PillTopY, w, DialogueChrome.PillHeight,
                DialogueChrome.PillFontSize, onClick, on ? DialogueChrome.PillBgOn : DialogueChrome.PillBg);
            b.gameObject.name = name; right -= w + DialogueChrome.PillGap;
            return b;
        }
        /// <summary>
        /// Pills are created right to left: menu, log, CG, hide, skip, fast-forward, auto. That
        /// order fixes each pill's index in _pillGroups and _pillAlpha, so the staggered fade-in
        /// also runs from right to left.
        /// </summary>
        public void Draw(Transform root, Font font, DialogueRequests requests, bool skipMode,
            bool ffHeld, System.Action<bool> setFfHeld, System.Action onBadgeClicked)
        {
            float right = DialogueChrome.PillRightX;
            // Each pill gets its own CanvasGroup, so ApplyVisibility can fade it on its own; pills
            // start with reading response off and the hover ring on.
            Button Pill(string label, string name, System.Action onClick, bool on = false, float fixedW = 0f)
            {
                Button b = DrawPill(root, font, label, name, ref right, onClick, on, fixedW);
                _pillGroups.Add(b.gameObject.AddComponent<CanvasGroup>());
                b.GetComponent<UiButtonHoverFx>().SetReadingResponse(false);
                b.GetComponent<UiButtonHoverFx>().EnableHoverRing();
                if (!string.IsNullOrEmpty(label)) DialoguePillTextFx.Create(b);
                return b;
            }
            // Clearing first keeps a redraw from piling up stale groups. Resetting the shift flag
            // makes the badge snap to its row on the next ApplyBadge.
            _pillGroups.Clear();
            _badgeShiftKnown = false;
            _root = root; _font = font; _requests = requests;
            // The menu pill has no text and a fixed width of 84. MenuBars is given its transform,
            // that width and the pill height.
            Ui.MenuBars(Pill("", "DialogueMenu", () => { requests.Menu = true; }, false,
                84f).transform,
                84f, DialogueChrome.PillHeight);
            Pill("履歴", "DialogueLog", () => { requests.BacklogToggle = true; });
            // right still holds the position the CG pill is about to take as its right edge;
            // BuildCgMenu aligns the panel's right side to it.
            _cgPillRight = right;
            // A fixed width from CgPillWidth keeps later pills still when the mode label changes.
            _cgPill = Pill(CgPillLabel(), "DialogueCgDisplay", () => { requests.CgDisplayMenu = true; }, false,
                CgPillWidth(font));
            // Caching the shown index means ApplyCgPill leaves the label alone until the setting
            // changes.
            _cgPillIndex = GameSettings.CgDisplayIndex;
            UiReturnCue.Bind(_cgPill, "dialogue.cg");
            Pill(UiInputProfile.Touch ? "UIオフ" : "UIオフ(H)", "DialogueHide", () => { requests.Hide = true; });
            // Width is the larger of the ON and OFF labels, so toggling never resizes the pill. A
            // click only raises requests.Skip; the mode itself is passed in on later calls.
            _skipPill = Pill(
                skipMode ? "スキップ ON" : "スキップ OFF", "DialogueSkip",
                () => { requests.Skip = true; }, skipMode,
                Mathf.Max(Ui.PillWidth(font, "スキップ ON"), Ui.PillWidth(font, "スキップ OFF")));
            // 押したら間を置かず切り替える。
            _skipPill.GetComponent<UiButtonHoverFx>().ImmediateCommit = true;
            _skipLit = skipMode;
            // 押下中だけ効く操作なので離した時点で解除する。
            _ffPill = Pill(UiInputProfile.Touch ? "早送り" : "早送り(Ctrl)", "DialogueFf", null, ffHeld);
            _ffLit = ffHeld;
            // Press plays a click and sets held. Release or pointer exit clears it, so sliding off
            // the pill also stops fast-forward.
            AddHoldHandlers(_ffPill,
                () => { UiSfx.PlayClick(); setFfHeld(true); },
                () => { setFfHeld(false); });
            _autoPill = Pill(UiInputProfile.Touch ? "オート" : "オート(A)", "DialogueAuto",
                () => { requests.AutoToggle = true; }, GameSettings.DialogueAuto);
            _autoLit = GameSettings.DialogueAuto;
            // Kept in a field because the voice badge built in DrawStatusBadges calls through
            // _voiceBadgeClicked.
            _voiceBadgeClicked = () => { requests.VoiceRepeat = true; };
            DrawBadge(root, font, onBadgeClicked);
            // 開いたまま描き直したときは一時パネルも作り直す。
            if (CgMenuOpen) BuildCgMenu();
        }

        /// <summary>
        /// CGボタンの下の小さなパネルを開く。
        /// </summary>
        public void OpenCgMenu()
        {
            // Opening twice would stack a second panel, so a repeat call does nothing.
            if (CgMenuOpen) return;
            ResetInteraction();
            CgMenuOpen = true;
            // Starts unconfirmed; only an option click sets this, so dismissing without a pick
            // shows no return cue on the CG pill.
            _cgConfirmed = false;
            ModalFx.Opened(CgMenuKey);
            BuildCgMenu();
        }

        /// <summary>
        /// パネルを閉じる。選んで閉じたときはCGボタンへの戻りを示す。
        /// </summary>
        public void CloseCgMenu()
        {
            // The open flag and marker are cleared first, even when no panel is found. The close
            // callback may run after this method returns, so confirmed is copied to a local before
            // the field is cleared.
            if (!CgMenuOpen) return;
            CgMenuOpen = false;
            bool confirmed = _cgConfirmed;
            _cgConfirmed = false;
            _cgMenuMarker = null; _cgMenuIndex = -1;
            if (_root == null) return;
            Transform modal = _root.Find(CgMenuName);
            if (modal == null) return;
            ModalFx.Close(_root, CgMenuKey, () =>
            {
                if (confirmed) UiReturnCue.Request(_root, "dialogue.cg");
                // Unity's null check also catches an object destroyed in the meantime.
                if (modal == null) return;
                modal.gameObject.SetActive(false);
                // Object.Destroy is not allowed outside play mode, hence DestroyImmediate in the
                // editor.
                if (Application.isPlaying) Object.Destroy(modal.gameObject);
                else Object.DestroyImmediate(modal.gameObject);
            }, false);
        }

        /// <summary>
        /// Needs _root, _font and _requests from Draw, otherwise it builds nothing. A click on the
        /// backdrop raises the same CgDisplayMenu request as the CG pill.
        /// </summary>
        private void BuildCgMenu()
        {
            if (_root == null || _font == null || _requests == null) return;
            var requests = _requests;
            Transform modal = ModalFx.Wrap(_root, CgMenuKey, 0f, -1f);
            UiModal.Backdrop(modal, "CgDisplayMenuBack", 0f,
                () => { requests.CgDisplayMenu = true; });

            string[] labels = GameSettings.CgDisplayLabels;
            int n = labels.Length;
            float item = 0f;
            foreach (string label in labels) item = Mathf.Max(item, Ui.PillWidth(_font, label));
            // Option i sits at i × _cgMenuStep, and ApplyCgMenu moves the marker by the same step.
            _cgMenuStep = item + CgMenuGap;
            // With three labels whose widest is 100: panelW = 300 + 2×6 + 2×8 = 328 and panelH =
            // 44 + 16 = 60. The panel's right edge is then clamped to keep a 12 px margin on a
            // 1280-wide layout.
            float panelW = n * item + (n - 1) * CgMenuGap + CgMenuPad * 2;
            float panelH = CgMenuBtnH + CgMenuPad * 2;

            // CGボタンの右端に揃え、画面内に収めてピル行の下へ開く。
            float left = Mathf.Clamp(_cgPillRight - panelW, 12f,
                1280f - panelW - 12f);
            // The panel's top is the bottom of the pill row, so it opens just beneath the pills.
            float top = DialogueChrome.ControlPillsBottom;
            UiModal.Panel(modal, left, top, panelW, panelH);

            var opts = new GameObject("CgDisplayOptions", typeof(RectTransform)).transform;
            opts.SetParent(modal, false);
            Ui.PlaceTopLeft((RectTransform)opts,
                left + CgMenuPad, top + CgMenuPad, panelW - CgMenuPad * 2, CgMenuBtnH);
            // The marker is one option wide and starts at x = 0; ApplyCgMenu below slides it to
            // the current mode.
            _cgMenuMarker = UiSelectionGlide.Create(opts, 0, 0, item, CgMenuBtnH);
            for (int i = 0; i < n; i++)
            {
                // A per-iteration copy, so each option's closure keeps its own index.
                int idx = i;
                // Declared first so the click lambda can capture the button that the same call
                // returns.
                Button opt = null;
                opt = Ui.Button(opts, _font, labels[i], i * _cgMenuStep, 0, item, CgMenuBtnH, () =>
                {
                    // The click only records the pick and marks the close as confirmed; the panel
                    // stays open until CloseCgMenu runs.
                    requests.CgDisplayPick = idx;
                    _cgConfirmed = true;
                    UiReturnHighlight.Play(opt);
                });
                opt.gameObject.name = "CgDisplayOption" + i;
                Ui.SetFontSize(opt, 20);
                Ui.StyleButton(opt, Color.clear);
            }
            // Forces ApplyCgMenu to place the marker on the current mode right after the build.
            _cgMenuIndex = -1;
            ApplyCgMenu();
        }

        /// <summary>選択中の表示方式をパネル内の示しに反映する（変わったときだけ動かす）。</summary>
        public void ApplyCgMenu()
        {
            // Moves the marker only when the setting differs from the last shown index. Index 2
            // with a step of 106 puts it at x = 212.
            if (_cgMenuMarker == null || _cgMenuIndex == GameSettings.CgDisplayIndex) return;
            _cgMenuIndex = GameSettings.CgDisplayIndex;
            _cgMenuMarker.MoveTo(_cgMenuIndex * _cgMenuStep, 0);
        }

        /// <summary>
        /// Builds the main status badge inside a full-screen holder whose CanvasGroup starts
        /// invisible and ignores clicks. The width fits the widest of the three status texts, and
        /// the auto text gets 37 extra: a 7 px gap plus three 10 px marks.
        /// </summary>
        private void DrawBadge(Transform root, Font font, System.Action onBadgeClicked)
        {
            var core = new GameObject("SkipBadge", typeof(RectTransform), typeof(CanvasGroup));
            core.transform.SetParent(root, false);
            Ui.PlaceTopLeft((RectTransform)core.transform, 0, 0, 1280f, 720);
            _badgeGroup = core.GetComponent<CanvasGroup>();
            _badgeGroup.alpha = 0; _badgeGroup.blocksRaycasts = false; _badgeGroup.interactable = false;
            Color badgeColor = new(1f, 0.88f, 0.72f);
            _badgeLabel = Ui.Label(core.transform, font, "オート再生中",
                0, 0, 400, 48, 20, badgeColor, TextAnchor.MiddleLeft);
            _badgeLabel.font = Ui.JpGothicFontAsset;
            _badgeLabel.textWrappingMode = TextWrappingModes.NoWrap;
            // A TMP preferred width under 8 counts as not measured, and the Font-based width is
            // used instead.
            float width(string s) { float p = _badgeLabel.GetPreferredValues(s).x; return p >= 8 ? p : Ui.TextWidth(font, s, Ui.Fs(20)); }
            float autoWidth = width("オート再生中");
            float labelWidth = Mathf.Max(new[] { autoWidth + 37f, width("≫≫ スキップ中"), width("≫ 早送り中") });
            float pad = 20;
            float bw = pad * 2 + labelWidth;
            // The badge is right-aligned with the pill row and sits at the row's bottom edge.
            float bx = DialogueChrome.PillRightX - bw, by = DialogueChrome.ControlPillsBottom;
            var bgo = new GameObject("DialogueAutoBadge", typeof(RectTransform), typeof(Button));
            bgo.transform.SetParent(core.transform, false);
            // The base position is stored so ApplyBadge can re-place the badge with its row shift
            // added.
            _badgeRt = (RectTransform)bgo.transform; _badgeX = bx; _badgeY = by;
            Ui.PlaceTopLeft(_badgeRt, bx, by, bw, 48f);
            Ui.Shadow(bgo.transform, 0, 0, bw, 48f, 12f,
                0.48f,
                8f, 3f)
                .gameObject.name = "Drop";
            Image platePanel = Ui.Round(bgo.transform, new Color(0.3f, 0.16f, 0.1f, 0.96f), 0, 0, bw, 48f, 12f, true);
            platePanel.gameObject.name = "Plate";
            Ui.RoundOutline(bgo.transform, UiTheme.GoldRim, 0, 0, bw, 48f, 12f,
                1.5f).gameObject.name = "Rim";
            _badgeLabel.transform.SetParent(bgo.transform, false);
            Ui.PlaceTopLeft((RectTransform)_badgeLabel.transform, pad, 0, labelWidth, 48f);
            Image analogFocusRing = Ui.RoundOutline(bgo.transform, UiTheme.GoldAt(0.95f), -2, -2,
                bw + 4f, 52f,
                13f, 2);
            analogFocusRing.gameObject.name = "Focus";
            // The focus ring is created hidden.
            analogFocusRing.enabled = false;
            _badgeMarks = new Image[3];
            Color markColor = new(1f, 0.88f, 0.72f, 0.78f);
            float markY = 18;
            for (int i = 0; i < 3; i++)
            {
                Image mark = Ui.Panel(bgo.transform, markColor,
                    pad + autoWidth + 7 + i * 10, markY, 10, 12);
                mark.gameObject.name = "AutoMark" + i;
                // 記号は文字ではなく図形のスプライトで描く。
                mark.sprite = UiSprites.Triangle();
                // Marks start hidden; DialogueAutoMarks receives the array and is driven by
                // SetCount from ApplyBadge.
                mark.enabled = false;
                _badgeMarks[i] = mark;
            }
            _autoMarks = bgo.AddComponent<DialogueAutoMarks>();
            _autoMarks.Init(_badgeMarks);
            var btn = bgo.GetComponent<Button>();
            btn.targetGraphic = platePanel;
            Ui.StyleButton(btn, platePanel.color);
            UiButtonHoverFx.Attach(btn, UiTheme.ButtonHoverGlow);
            UiButtonHoverFx fx = bgo.GetComponent<UiButtonHoverFx>();
            fx.EnableHoverRing();
            fx.SetEmphasis(true);
            // The click goes through the hover effect's Commit, which is handed onBadgeClicked.
            btn.onClick.AddListener(() => fx.Commit(onBadgeClicked));
            DrawStatusBadges(core.transform, font, 48f);
        }
        /// <summary>
        /// Adds the "listen again" voice badge under the same holder as the main badge.
        /// </summary>
        private void DrawStatusBadges(Transform parent, Font font, float rowH)
        {
            _voiceBadgeGroup = BuildBadge(parent, font,
                new[] {VoiceBadgeText},
                rowH, () => _voiceBadgeClicked?.Invoke(),
                out _, out _voiceBadgeRt);
            _voiceBadgeGroup.gameObject.name = "VoiceRepeatBadge";
        }

        private CanvasGroup _badgeGroup;
        private TMP_Text _badgeLabel;
        private Image[] _badgeMarks;
        private DialogueAutoMarks _autoMarks;
        private RectTransform _badgeRt;
        private float _badgeX, _badgeY;
        private CanvasGroup _voiceBadgeGroup;
        private RectTransform _voiceBadgeRt;
        private System.Action _voiceBadgeClicked;

        private static string VoiceBadgeText => UiInputProfile.Touch ? "もう一度きく" : "もう一度きく(R)";
        /// <summary>
        /// Builds a badge sized to the widest of texts, placed right-aligned under the pill row in
        /// its own hidden, non-clickable group. The label and button rect are returned through the
        /// out parameters.
        /// </summary>
        private static CanvasGroup BuildBadge(Transform parent, Font font, string[] texts,
            float rowH, System.Action onClick, out TMP_Text label, out RectTransform rect)
        {
            var core = new GameObject("Badge", typeof(RectTransform), typeof(CanvasGroup));
            core.transform.SetParent(parent, false);
            Ui.PlaceTopLeft((RectTransform)core.transform, 0, 0, 1280f, 720);
            var group = core.GetComponent<CanvasGroup>();
            group.alpha = 0; group.blocksRaycasts = false; group.interactable = false;
            // Ignoring parent groups keeps the main badge's holder, which sits at alpha 0 when no
            // status is shown, from hiding or blocking this badge.
            group.ignoreParentGroups = true;
            float pad = 20, labelWidth = 0;
            Color badgeColor = new(1f, 0.88f, 0.72f);
            label = Ui.Label(core.transform, font, texts[0], 0, 0, 400, rowH, 20, badgeColor, TextAnchor.MiddleLeft);
            label.font = Ui.JpGothicFontAsset;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            foreach (string text in texts)
            {
                float preferred = label.GetPreferredValues(text).x;
                // Same fallback as the main badge: a width under 8 is re-measured from the Font.
                if (preferred < 8) preferred = Ui.TextWidth(font, text, Ui.Fs(20));
                labelWidth = Mathf.Max(labelWidth, preferred);
            }
            float width = pad * 2 + labelWidth;
            float x = DialogueChrome.PillRightX - width;
            float y = DialogueChrome.ControlPillsBottom;
            var go = new GameObject("BadgeButton", typeof(RectTransform), typeof(Button));
            go.transform.SetParent(core.transform, false);
            rect = (RectTransform)go.transform;
            Ui.PlaceTopLeft(rect, x, y, width, rowH);
            Ui.Shadow(go.transform, 0f, 0f, width, rowH, 12f, 0.48f, 8f, 3f).gameObject.name = "Drop";
            Image platePanel = Ui.Round(go.transform, new Color(0.3f, 0.16f, 0.1f, 0.96f),
                0f, 0f, width, rowH, 12f, true);
            platePanel.gameObject.name = "Plate";
            Ui.RoundOutline(go.transform, UiTheme.GoldRim, 0f, 0f, width, rowH,
                12f, 1.5f).gameObject.name = "Rim";
            label.transform.SetParent(go.transform, false);
            Ui.PlaceTopLeft((RectTransform)label.transform, pad, 0, labelWidth, rowH);
            Image analogFocusRing = Ui.RoundOutline(go.transform, UiTheme.GoldAt(0.95f), -2, -2,
                width + 4f, rowH + 4f, 13f, 2);
            analogFocusRing.gameObject.name = "Focus";
            analogFocusRing.enabled = false;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = platePanel;
            Ui.StyleButton(btn, platePanel.color);
            UiButtonHoverFx.Attach(btn, UiTheme.ButtonHoverGlow);
            UiButtonHoverFx fx = go.GetComponent<UiButtonHoverFx>();
            fx.EnableHoverRing();
            fx.SetEmphasis(true);
            // onClick may be null; the badge then only plays its feedback.
            btn.onClick.AddListener(() => fx.Commit(() => onClick?.Invoke()));
            return group;
        }
        /// <summary>
        /// Fades a badge toward shown or hidden over 0.12 s; with dt = 0.03, alpha moves 0.25 per
        /// frame. Returns true while alpha is above 0.01, so a fading-out badge keeps its row until
        /// it is almost gone.
        /// </summary>
        private static bool TickBadge(CanvasGroup group, float dt, bool show)
        {
            if (group == null) return false;
            // Raycast and interactable flags are written only when they change.
            if (group.blocksRaycasts != show) { group.blocksRaycasts = show; group.interactable = show; }
            float target = show ? 1 : 0;
            if (!Mathf.Approximately(group.alpha, target))
                Ui.SetAlpha(group, GameSettings.ReduceUiMotion ? target
                    : Mathf.MoveTowards(group.alpha, target, dt / 0.12f));
            return group.alpha > 0.01f;
        }
        public void ApplyFf(bool ffHeld)
        {
            // Restyles only on a change of the held state, and does nothing before Draw.
            if (_ffPill == null || _ffLit == ffHeld) return;
            _ffLit = ffHeld;
            Ui.StyleButton(_ffPill, ffHeld ? DialogueChrome.PillBgOn : DialogueChrome.PillBg);
        }
        /// <summary>
        /// The skip label is passed to DialogueTextFx.Set on every call, while background styles
        /// change only when a cached lit flag differs.
        /// </summary>
        public void ApplyModes(bool skipMode)
        {
            if (_skipPill != null)
            {
                DialogueTextFx.Set(_skipPill.GetComponentInChildren<TMP_Text>(), skipMode ? "スキップ ON" : "スキップ OFF", _quiet);
                if (_skipLit != skipMode) { _skipLit = skipMode; Ui.StyleButton(_skipPill, skipMode ? DialogueChrome.PillBgOn : DialogueChrome.PillBg); }
            }
            ApplyCgPill();
            if (_autoPill != null && _autoLit != GameSettings.DialogueAuto)
            { _autoLit = GameSettings.DialogueAuto; Ui.StyleButton(_autoPill, _autoLit ? DialogueChrome.PillBgOn : DialogueChrome.PillBg); }
        }
        /// <summary>
        /// Clickability is set apart from visibility. Status badges are ticked first, because their
        /// visible rows decide how far the main badge is pushed down.
        /// </summary>
        public void ApplyBadge(float dt, bool skipMode, bool held, bool auto, bool on, bool clickable, bool voiceOn)
        {
            if (_badgeGroup == null) return;
            if (_badgeGroup.blocksRaycasts != clickable)
            { _badgeGroup.blocksRaycasts = clickable; _badgeGroup.interactable = clickable; }
            float rowShift;
            ApplyStatusBadges(dt, voiceOn, out rowShift);
            // Snaps on the first call, in quiet mode, or outside play mode. Otherwise it moves
            // BadgeRowStep per 0.12 s, so a one-row shift takes 0.12 s.
            _badgeShift = !_badgeShiftKnown || _quiet || !Application.isPlaying ? rowShift
                : Mathf.MoveTowards(_badgeShift, rowShift,
                    dt * DialogueChrome.BadgeRowStep / 0.12f);
            _badgeShiftKnown = true;
            // Offsets are measured downward from the top, hence the negative y.
            if (_badgeRt != null) Ui.SetAnchored(_badgeRt, new Vector2(_badgeX, -(_badgeY + _badgeShift)));
            float target = on ? 1 : 0;
            if (!Mathf.Approximately(_badgeGroup.alpha, target))
                Ui.SetAlpha(_badgeGroup, _quiet ? target
                    : Mathf.MoveTowards(_badgeGroup.alpha, target, dt / 0.12f));
            if (_badgeLabel == null) return;
            // Skip outranks fast-forward, which outranks auto.
            string text = skipMode ? "≫≫ スキップ中" : held ? "≫ 早送り中" : "オート再生中";
            DialogueTextFx.Set(_badgeLabel, text, _quiet);
            // Marks show only for plain auto play: AutoWaitIndex 1 gives 2 marks; skip, hold or a
            // hidden badge give 0.
            int active = auto && on && !skipMode && !held ? GameSettings.AutoWaitIndex + 1 : 0;
            if (_autoMarks != null) _autoMarks.SetCount(active, _quiet);
        }

        public void ApplyCgPill()
        {
            // Rewrites the label only when the mode differs from the cached index, and does
            // nothing before Draw.
            if (_cgPill == null || _cgPillIndex == GameSettings.CgDisplayIndex) return;
            _cgPillIndex = GameSettings.CgDisplayIndex;
            DialogueTextFx.Set(_cgPill.GetComponentInChildren<TMP_Text>(), CgPillLabel(), _quiet);
        }

        /// <summary>
        /// Also refreshes the CG pill and panel marker each frame. A visible voice badge takes the
        /// first row under the pills and pushes rowShift down by one BadgeRowStep.
        /// </summary>
        private void ApplyStatusBadges(float dt, bool voiceOn, out float rowShift)
        {
            rowShift = 0f; ApplyCgPill(); ApplyCgMenu();
            if (TickBadge(_voiceBadgeGroup, dt, voiceOn)) { PlaceBadgeRow(_voiceBadgeRt, rowShift); rowShift += DialogueChrome.BadgeRowStep; }
        }

        private static void PlaceBadgeRow(RectTransform rt, float shift)
        {
            if (rt == null) return;
            Ui.SetAnchored(rt, new Vector2(rt.anchoredPosition.x, -(DialogueChrome.ControlPillsBottom + shift)));
        }

        /// <summary>
        /// Releases always run, even on a non-interactable button, so a hold can always end; only
        /// the press checks interactability. Exit counts as a release.
        /// </summary>
        private static void AddHoldHandlers(Button btn, System.Action onDown, System.Action onUp)
        {
            if (btn == null) return;
            var trig = btn.gameObject.AddComponent<EventTrigger>();
            void Add(EventTriggerType type, System.Action act)
            {
                var e = new EventTrigger.Entry { eventID = type };
                e.callback.AddListener(data =>
                {
                    // Only the left button counts for pointer events; event data that is not
                    // pointer data passes straight through.
                    if (data is PointerEventData p && p.button != PointerEventData.InputButton.Left) return;
                    if (type == EventTriggerType.PointerDown && !btn.IsInteractable()) return;
                    act();
                });
                trig.triggers.Add(e);
            }
            Add(EventTriggerType.PointerDown, onDown);
            Add(EventTriggerType.PointerUp, onUp);
            Add(EventTriggerType.PointerExit, onUp);
        }
    }
}
