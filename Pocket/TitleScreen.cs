/*
 * Runs the title menu. Start decides whether the logo entrance plays, which happens only on the
 * first visit in a session via a static flag. Until the entrance ends or is skipped, a CanvasGroup
 * on the root keeps the screen non-interactive. Draw rebuilds the logo, the staggered menu rows
 * and any open modal. Update routes input first to an open quit or delete confirm, then to shared
 * slot and overlay handling, then to the entrance gate and menu navigation. Actions that leave the
 * screen set _leaving, so a second press cannot start another transition.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using QuareTor.UI;
using static QuareTor.UI.Ui;
using static QuareTor.UI.UiTheme;

namespace Pocket
{
    /// <summary>
    /// タイトル画面。ロゴの入場演出、メニュー（はじめから／つづきから／設定）、
    /// 終了確認・セーブ削除確認を扱う。
    /// </summary>
    public sealed class TitleScreen : PocketScreen
    {
        /// <summary>
        /// Each confirm has an open flag and a closing flag. The closing flag covers the modal's
        /// close animation, so input and repeated closes are ignored until the callback clears
        /// both.
        /// </summary>
        bool _confirmQuit;
        bool _quitClosing;
        Button _quitButton;
        bool _confirmDelete;
        bool _deleteClosing;
        Button _deleteButton;

        // 体験版セーブを受け取った直後以外は不可視。
        bool _trialSavesAvailable;

        internal static readonly Color ImportTextColor = new Color(1f, 0.76f, 0.26f);

        // タイトルへ初めて来た時だけ入場演出を出す（戻ってきた場合は即静止）。
        static bool _visited;

        /// <summary>
        /// Set at once on a return visit. Otherwise Update sets it when the entrance ends or is
        /// skipped.
        /// </summary>
        bool _introDone;
        /// <summary>
        /// _inputGate blocks clicks and focus on the whole root until OpenInput; _introInput
        /// decides when that may happen after the entrance.
        /// </summary>
        CanvasGroup _inputGate;
        UiActivationGate _introInput;

        public bool EntranceReady => _introDone;
        internal bool QuitConfirmOpen => _confirmQuit;
        internal bool DeleteConfirmOpen => _confirmDelete;

        const float LogoW = 930f;
        const float LogoY = -49f;
        internal const string ReadyLog = "[Pocket] title-ready";
        const int MenuFontSize = 20;

        protected override string CanvasName => "TitleCanvas";
        protected override string OverlayReturnCueId => "title.settings";
        protected override string SlotsReturnCueId => "title.continue";

        /// <summary>
        /// Quitting from the settings overlay first closes the overlay, then opens the quit confirm
        /// and rebuilds only the modal layer.
        /// </summary>
        protected override Action OverlayQuitGame => () => CloseOverlayThen(() =>
        {
            _confirmQuit = true;
            ModalFx.Opened("title.quit");
            MarkModalDirty();
        });

        protected override Action OverlayDeleteSaves => () => CloseOverlayThen(() =>
        {
            _confirmDelete = true;
            ModalFx.Opened("title.delete");
            MarkModalDirty();
        });

        protected override string OverlayDataManagementLabel => "体験版データの管理";
        protected override Action OverlayDataManagement => null;

        void OpenTrialImport()
        {
            // If CrossfadeScreen returns false, no transition started: _leaving stays false and
            // the button keeps working. On success, the callback creates the import screen and
            // destroys this one.
            if (_leaving || !ScreenTransitions.CrossfadeScreen(() =>
            {
                new GameObject("TrialImport").AddComponent<TrialImportScreen>();
                StopGameplay();
                Destroy(gameObject);
            })) return;
            _leaving = true;
        }

        void Start()
        {
            RefreshTrialImport(TrialSaveImport.DirectoryPath);
            BeginScreen("enter.title", true);
            PrepareScreenArt(SceneWarmup.HubPaths(), SceneWarmup.WarmAsync());

            _inputGate = _root.gameObject.AddComponent<CanvasGroup>();
            _introDone = _visited;       // 戻ってきた場合は演出を出さない
            _visited = true;
            // Both flags are cleared together, so the root neither takes focus nor catches clicks
            // before input is opened.
            _inputGate.interactable = _inputGate.blocksRaycasts = false;
            if (_introDone)
            {
                OpenInput();             // 既に見せた場合は即操作可能
                CompleteEntrance();
            }
            Bgm.Restart(Bgm.Main, 0.6f);
        }

        /// <summary>
        /// アプリへ復帰した時に体験版取り込み導線の表示を更新する。
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            // There is nothing to refresh before the root is built or once the screen is leaving.
            if (!focused || _root == null || _leaving) return;
            RefreshTrialImport(TrialSaveImport.DirectoryPath);
        }

        internal void RefreshTrialImport(string directory)
        {
            bool available = false;
            // Only a change triggers MarkDirty, so repeated focus events do not rebuild the menu.
            if (_trialSavesAvailable == available) return;
            _trialSavesAvailable = available;
            MarkDirty();
        }

        void Update()
        {
            if (_confirmQuit)
            {
                // An open confirm takes all input. When PrepareScreenFrame returns true, the rest
                // of this frame is skipped.
                if (PrepareScreenFrame()) return;
                if (_quitClosing) return;
                if (UiInput.Cancel) { CloseQuitConfirm(); return; }
                // Submit presses the action button stored by DrawQuitConfirm, the same as clicking
                // it.
                if (UiInput.Submit) Ui.Activate(_quitButton);
                return;
            }
            if (_confirmDelete)
            {
                if (PrepareScreenFrame()) return;
                if (_deleteClosing) return;
                if (UiInput.Cancel) { CloseDeleteConfirm(); return; }
                if (UiInput.Submit) Ui.Activate(_deleteButton);
                return;
            }
            // The slots modal and overlays get input next; a true return means they consumed the
            // frame.
            if (UpdateCommon(false, null, OnLoadSlot)) return;

            if (!_introDone)
            {
                // The entrance ends on a skip hold, under reduced UI motion, or once the clock
                // passes the 1.25 s logo FX plus two stagger steps and one entrance fade.
                if (UiInput.SkipHold || GameSettings.ReduceUiMotion
                    || ModalFx.Elapsed(_entKey) >= TitleLogoFx.TotalSec + 2f * UxTuning.EntranceStaggerSec
                    + UxTuning.EntranceInSec)
                { _introDone = true; _introInput.Arm(Time.unscaledTime, 0f, UiInput.ActivationHeld); CompleteEntrance(); }
                return;
            }

            if (_inputGate != null && !_inputGate.interactable)
            {
                // Ready is checked against the time and held state passed to Arm, and input opens
                // only once it returns true.
                if (_introInput.Ready(Time.unscaledTime, UiInput.ActivationHeld)) OpenInput();
                return;   // 入力開始までは抑止
            }
            HandleNavKeys(true, true);
        }

        protected override void Draw()
        {
            Ui.NightBackdrop(_root);
            float menuDelay = DrawTitleLogo(_root);

            float w = 340f, h = 46f;
            // Rows are centred on a 1280-wide layout: x = (1280 − 340) / 2 = 470. Rows sit at y
            // 440, 498 and 556, and the import row at 614.
            float x = (1280f - w) * .5f;
            float y = 440f;
            float step = 58f;
            int row = 0;
            // Every row, enabled or disabled, takes the next entrance slot, so the rows appear one
            // after another after menuDelay.
            Transform NextSlot() => EntranceSlot(row++, menuDelay);
            void MenuButton(string label, float by, Action onClick = null, bool primary = true)
            {
                var button = Ui.Button(NextSlot(), _font, label, x, by, w, h, onClick);
                Ui.SetFontSize(button, MenuFontSize);
                Ui.SetButtonEmphasis(button, primary);
                // These cue ids match OverlayReturnCueId and SlotsReturnCueId, so focus returns to
                // the button that opened the overlay or the slots.
                if (label == "設定") UiReturnCue.Bind(button, "title.settings");
                else if (label == "つづきから") UiReturnCue.Bind(button, "title.continue");
            }

            MenuButton("はじめから", y, StartGame);
            y += step;
            // This is checked on every Draw, so calling MarkDirty after deleting saves turns this
            // row into the disabled one.
            if (SaveStore.AnySaveExists()) MenuButton("つづきから", y, OpenSlots);
            else DisabledRow(NextSlot(), "つづきから", x, y, w, h);   // 保存がなければ無効行
            y += step;
            MenuButton("設定", y, () => OpenOverlay(ScreenOverlay.Settings), false);
            if (_trialSavesAvailable)
            {
                // Placed one step below Settings without advancing y, as the last row.
                var moreButton = Ui.Button(NextSlot(), _font, "体験版から引き継ぐ", x, y + step, w, h, OpenTrialImport);
                Ui.SetFontSize(moreButton, 16);
                Ui.SetColor(moreButton.GetComponentInChildren<TMP_Text>(), ImportTextColor);
            }

            Ui.Label(_root, _font, PocketEdition.TitleLabel,
                0, 690f, 1264f, 20f,
                11, new Color(0.42f, 0.39f, 0.46f), TextAnchor.MiddleRight);

            DrawModals();
        }

        protected override void DrawModals()
        {
            DrawSlotsModal(false, null, OnLoadSlot);
            if (_confirmQuit) DrawQuitConfirm();
            if (_confirmDelete) DrawDeleteConfirm();
            DrawActiveOverlay();
        }

        /// <summary>ロゴ。戻り値はメニュー行の入場遅延。</summary>
        float DrawTitleLogo(Transform parent)
        {
            var logo = Art.Ui("title-logo");
            if (logo == null)
            {
                // 画像が無い場合は文字ロゴへ退化
                var slot = EntranceSlot(0, 0f);
                Ui.Label(slot, _font, "従順審査ポケット",
                    0, 112f, 1280f, 72f, 54,
                    new Color(.93f, .88f, .96f), TextAnchor.MiddleCenter);
                // タイトルロゴ下の金の線
                Ui.Band(slot, GoldAt(.45f), 510, 190f, 260, 2);
                // No logo FX runs in this case, so the menu rows get no extra delay.
                return 0f;
            }

            // The logo keeps the art's 16:9 shape: 930 × 1080 / 1920 = 523.125 tall, with its left
            // edge at (1280 − 930) / 2 = 175.
            float logoH = LogoW * 1080f / 1920f;
            float logoX = (1280f - LogoW) * .5f;
            float logoCenter = LogoY + logoH * 0.53055555f;   // 可視の輪郭の中心は高さの約53%
            // The glow starts fully transparent at the logo's visible centre, about −49 + 523.125
            // × 0.5306 ≈ 228.5; TitleLogoFx then raises its alpha.
            var glow = Ui.Glow(parent, new Color(.95f, .55f, .7f, 0f),
                640f, logoCenter, LogoW * .86f, logoH * .6f, true);
            glow.name = "TitleLogoGlow";

            var go = new GameObject("TitleLogo", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(LogoW, logoH);
            // With a top-left anchor and a centre pivot, this places the logo's centre at x 640, y
            // ≈ −212.6, so the logo's top sits 49 px above the canvas edge.
            rt.anchoredPosition = new Vector2(logoX + LogoW * .5f, -(LogoY + logoH * .5f));
            var logoGroup = go.GetComponent<CanvasGroup>();
            // The logo must not catch clicks meant for menu rows inside its bounds.
            logoGroup.blocksRaycasts = false;

            var img = Panel(go.transform, Color.white, 0, 0, LogoW, logoH);
            img.sprite = logo;
            img.preserveAspect = true;

            // ロゴと同形の加算合成の閃光2層
            const int flashN = 2;
            var flashes = new Image[flashN];
            for (int f = 0; f < flashN; f++)
            {
                // Each layer reuses the logo sprite at zero alpha until TitleLogoFx drives it. The
                // two identical layers add their light together.
                var fl = Panel(go.transform, new Color(1f, 1f, 1f, 0f), 0, 0, LogoW, logoH);
                fl.sprite = logo;
                fl.preserveAspect = true;
                fl.name = "Flash" + f;
                Ui.MakeAdditive(fl);
                flashes[f] = fl;
            }

            // ロゴの前面を走る横一筆の光跡
            float streakW = 1767f, streakH = 30f;
            // The streak is 1767 px wide, 1.9 times the logo width. It starts invisible, and
            // TitleLogoFx scales and fades it.
            var streak = Ui.Band(go.transform, new Color(1f, .86f, .92f, 0f), 0, 0, streakW, streakH);
            streak.name = "Streak";
            var streakRt = (RectTransform)streak.transform;
            streakRt.pivot = new Vector2(.5f, .5f);
            // Centred on the logo horizontally, at the same 53% height as the glow.
            streakRt.anchoredPosition = new Vector2(LogoW * .5f, -(logoH * 0.53055555f));
            Ui.MakeAdditive(streak);

            // Attach draws once immediately, so the first frame already shows the start pose. If
            // the key's clock has passed 1.25 s, it shows the final pose instead.
            TitleLogoFx.Attach(go, logoGroup, flashes, glow, streak, _entKey);

            return TitleLogoFx.TotalSec;   // メニュー行はロゴ演出の後から現れる
        }

        void DrawQuitConfirm()
        {
            var parent = ModalFx.Wrap(ModalRoot, "title.quit");
            _quitButton = UiX.Confirm(parent, _font,
                "ゲームを終了しますか？", null,
                "終了する", QuitApp, CloseQuitConfirm, "やめる");
        }

        void CloseQuitConfirm()
        {
            // Guards against closing twice while the close animation runs.
            if (!_confirmQuit || _quitClosing) return;
            _quitClosing = true;
            ModalFx.Close(ModalRoot, "title.quit", () =>
            {
                _confirmQuit = false;
                _quitClosing = false;
                MarkModalDirty();
                // Both confirms open from the settings overlay, so focus goes back to the Settings
                // button.
                UiReturnCue.Request(_root, "title.settings");
            });
        }

        void DrawDeleteConfirm()
        {
            var parent = ModalFx.Wrap(ModalRoot, "title.delete");
            _deleteButton = UiX.Confirm(parent, _font,
                "セーブデータを削除しますか？", "すべてのセーブと既読が消え、元に戻せません。",
                "削除する", DeleteSaves, CloseDeleteConfirm, "やめる");
        }

        void CloseDeleteConfirm()
        {
            if (!_confirmDelete || _deleteClosing) return;
            _deleteClosing = true;
            ModalFx.Close(ModalRoot, "title.delete", () =>
            {
                _confirmDelete = false;
                _deleteClosing = false;
                MarkModalDirty();
                UiReturnCue.Request(_root, "title.settings");
            });
        }

        void DeleteSaves()
        {
            if (!_confirmDelete || _deleteClosing || _leaving) return;
            // A null result means success. Any returned string is shown as the toast in place of
            // the success message.
            string error = SaveStore.DeleteAllPlayData();
            CloseDeleteConfirm();
            // Rebuilds the menu so the Continue row reflects the deleted saves.
            MarkDirty();
            _trialSavesAvailable = false;
            RefreshTrialImport(TrialSaveImport.DirectoryPath);
            if (error == null) error = "セーブデータを削除しました";
            UiX.Toast(error);
        }

        void OpenInput()
        {
            // ReadyLog is written each time input opens, marking the point from which the title
            // accepts input.
            _inputGate.interactable = _inputGate.blocksRaycasts = true;
            Debug.Log(ReadyLog);
        }

        void DisabledRow(Transform parent, string label, float x, float y, float w, float h)
        {
            // Drawn as a plain rounded panel and a label with no button, so it cannot be focused
            // or clicked.
            Ui.Round(parent, new Color(0.13f, 0.12f, 0.15f, 0.9f), x, y, w, h, 8);
            Ui.Label(parent, _font, label, x, y, w, h, MenuFontSize,
                new Color(0.45f, 0.43f, 0.48f), TextAnchor.MiddleCenter);
        }

        void StartGame()
        {
            if (_leaving) return;
            // _leaving is set only when the flow actually starts, so a refused start leaves the
            // menu usable.
            if (Flow.StartNewGame(gameObject))
            {
                _leaving = true;                 // 二重起動を防ぐ
            }
        }

        void OnLoadSlot(int slot)
        {
            if (_leaving) return;
            // LoadSlot returns null on success. Otherwise its message goes to the slots modal, if
            // that modal exists.
            string failure = SaveLoad.LoadSlot(slot, gameObject);
            if (failure == null)
            {
                _leaving = true;
                return;
            }
            Slots?.ShowError(failure);
        }

    }
}
