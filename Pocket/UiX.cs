/*
 * Gathers small static UI helpers: screen-transition and asset-sweep members that forward every
 * call and property to ScreenTransitions, a self-fading toast notification, a right-aligned
 * dropdown menu and a centered confirm modal. All layout uses a 1280x720 reference space. The
 * toast builds its own overlay canvas scaled to that size, while the menu and modal place panels,
 * labels and buttons under a root supplied by the caller, through Ui, UiModal and ModalFx. A
 * nested MonoBehaviour runs the toast's lifetime by animating a CanvasGroup alpha on unscaled
 * time. A new toast replaces the current one, which it locates by object name.
 */
using System;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.Rendering;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>小さい UI 部品群（パレットは QuareTor.UI.Ui と同じに保つ）。</summary>
    public static class UiX
    {
        #region 画面遷移（スウィープ／クロスフェードの再生本体は ScreenTransitions に委譲する。
        //  公開 API はここに保たれるため、呼び出し側の変更は不要）

        public static bool SwapBusy
        {
            // The setter is internal, so only this assembly can force the shared busy flag on
            // ScreenTransitions.
            get => ScreenTransitions.SwapBusy;
            internal set => ScreenTransitions.SwapBusy = value;
        }

        public static bool Revealing => ScreenTransitions.Revealing;

        public static bool SwapScreen(Action swap)
            => ScreenTransitions.SwapScreen(swap);

        public static bool SwapScreen(Action swap, float outSec, float inSec)
            => ScreenTransitions.SwapScreen(swap, outSec, inSec);

        public static bool SwapScreenAfterScene(Action swap)
            => ScreenTransitions.SwapScreenAfterScene(swap);

        public static bool SwapScreenScene(Action swap, Func<bool> holdUntil = null)
            => ScreenTransitions.SwapScreenScene(swap, holdUntil);

        public static bool CrossfadeScreen(Action swap)
            => ScreenTransitions.CrossfadeScreen(swap);

        internal static void ResetSession() => ScreenTransitions.ResetSession();

        /// <summary>クロスフェードを即時停止する</summary>
        internal static void CancelCrossfade() => ScreenTransitions.CancelCrossfade();

        #region 演出アセット回収スイープ（実体は ScreenTransitions に委譲）

        /// <summary>
        /// Sweep tuning values are read and written straight through, so changes here change
        /// ScreenTransitions' behaviour directly.
        /// </summary>
        internal static float MinSweepIntervalSec
        {
            get => ScreenTransitions.MinSweepIntervalSec;
            set => ScreenTransitions.MinSweepIntervalSec = value;
        }

        internal static long SweepReleaseThresholdBytes
        {
            get => ScreenTransitions.SweepReleaseThresholdBytes;
            set => ScreenTransitions.SweepReleaseThresholdBytes = value;
        }

        internal static int SweepRequests => ScreenTransitions.SweepRequests;
        internal static int Collects => ScreenTransitions.Collects;
        internal static int Unloads => ScreenTransitions.Unloads;

        internal static bool SweepComplete => ScreenTransitions.SweepComplete;

        internal static void StartSweep() => ScreenTransitions.StartSweep();
        internal static bool SweepNeeded() => ScreenTransitions.SweepNeeded();
        internal static bool ShouldSweep(long releasedBytes, float elapsed)
            => ScreenTransitions.ShouldSweep(releasedBytes, elapsed);
        internal static void ResetSweepForTests() => ScreenTransitions.ResetSweepForTests();

        #endregion

        #endregion

        /// <summary>画面下部に出す軽い通知（自動で消える・前のトーストが残っていれば置き換える）</summary>
        public static void Toast(string message)
        {
            // GameObject.Find returns only active objects, so this finds the toast that is
            // currently showing.
            var oldToast = GameObject.Find("UiToast");
            if (oldToast != null)
            {
                // 次の検索で見つからないよう改名してから消す
                oldToast.name = "UiToastOld";
                // An old toast with a runner fades out from its current alpha over QuickOut and
                // then destroys itself; without a runner it is destroyed at once.
                var oldRunner = oldToast.GetComponent<ToastRunner>();
                if (oldRunner != null) oldRunner.FadeOutNow();
                else UnityEngine.Object.Destroy(oldToast);
            }

            var go = new GameObject("UiToast", typeof(Canvas), typeof(CanvasScaler));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the toast above overlay canvases that have lower orders.
            canvas.sortingOrder = 31000;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // Weighting width and height equally keeps the 1280x720 layout in proportion on other
            // aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            var root = new GameObject("Root", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(go.transform, false);
            Ui.PlaceTopLeft((RectTransform)root.transform, 0, 0, 1280, 720);

            float w = Ui.TextWidth(null, message, Ui.Fs(14), FontStyle.Normal);
            // The box is the text width plus 28 units of padding per side, capped at 1200. For
            // example, text 300 wide gives boxW 356 and boxX (1280-356)/2 = 462.
            float boxW = Mathf.Min(1200, w + 56);
            float boxX = (1280 - boxW) / 2;
            // The panel spans y 664 to 702, so it sits 18 units above the bottom edge at 720.
            UiModal.Panel(root.transform, boxX, 664, boxW, 38);
            Ui.Label(root.transform, null, message,
                boxX, 664, boxW, 38, 15,
                new Color(0.94f, 0.92f, 0.88f), TextAnchor.MiddleCenter);

            var runner = go.AddComponent<ToastRunner>();
            // The CanvasGroup on Root fades the panel and the label together, and the runner
            // starts timing from this call.
            runner.Init(root.GetComponent<CanvasGroup>());
        }

        /// <summary>
        /// The alpha timeline is a 0.15 s fade-in, a 1.6 s hold and a 0.4 s fade-out, 2.15 s in
        /// all. It runs on unscaled time, so changes to timeScale don't stall it.
        /// </summary>
        private sealed class ToastRunner : MonoBehaviour
        {
            private const float FadeIn = 0.15f;
            private const float Hold = 1.6f;
            private const float FadeOut = 0.4f;
            private const float QuickOut = 0.12f;

            private CanvasGroup _group;
            private float _at;
            private bool _dying;
            private float _dyingFrom;
            private float _dyingAt;

            public void Init(CanvasGroup group) { _group = group; _at = Time.unscaledTime; }

            public void FadeOutNow()
            {
                // Further calls are ignored, so the quick fade's start time and starting alpha are
                // never reset.
                if (_dying) return;
                _dying = true;
                // Starting from the current alpha avoids a jump. A toast at 0.6 fades from 0.6 to
                // 0 over 0.12 s.
                _dyingFrom = _group != null ? _group.alpha : 1f;
                _dyingAt = Time.unscaledTime;
            }

            private void Update()
            {
                // If the CanvasGroup has been destroyed, the whole toast object is removed as
                // well.
                if (_group == null) { Destroy(gameObject); return; }
                if (_dying)
                {
                    float qt = Mathf.Clamp01((Time.unscaledTime - _dyingAt) / QuickOut);
                    _group.alpha = _dyingFrom * (1f - qt);
                    if (qt >= 1f) Destroy(gameObject);
                    return;
                }

                // At t = 0.075 the alpha is 0.5. At t = 1.95 it is 1 - (1.95-1.75)/0.4 = 0.5. At
                // 2.15 it reaches 0 and the object is destroyed.
                float t = Time.unscaledTime - _at;
                float a;
                if (t < FadeIn) a = t / FadeIn;
                else if (t < FadeIn + Hold) a = 1;
                else a = 1 - Mathf.Clamp01((t - FadeIn - Hold) / FadeOut);
                _group.alpha = a;
                if (t >= FadeIn + Hold + FadeOut)
                    Destroy(gameObject);
            }
        }

        /// <summary>
        /// Menu geometry in reference units. MenuHeight(3) = 3*(56+8) + 10*2 - 8 = 204, because the
        /// gap after the last item is dropped.
        /// </summary>
        private const float MenuW = 320, MenuItemH = 56, MenuGap = 8, MenuPad = 10;

        /// <summary>項目数からメニューパネルの高さを求める</summary>
        public static float MenuHeight(int itemCount)
            => itemCount * (MenuItemH + MenuGap) + MenuPad * 2 - MenuGap;

        /// <summary>ドロップダウンメニュー（全画面の暗幕 + 縦積みボタンパネル、右に寄せて置く）</summary>
        public static Transform DropdownMenu(
            Transform root, Font font, string fxKey, float topY,
            (string label, Action action)[] items,
            Action onOutsideClick, int focus = -1,
            float rightMargin = 12,
            List<Button> buttons = null)
        {
            // The caller's list is cleared first, so it ends up holding only this menu's buttons,
            // in item order.
            buttons?.Clear();

            var wrap = ModalFx.Wrap(root, fxKey, 0f, -1f, true);

            // Clicking the backdrop outside the panel runs onOutsideClick.
            UiModal.Backdrop(wrap, fxKey + ".back", 0.45f, onOutsideClick);

            float totalH = MenuHeight(items.Length);
            // The panel is right-aligned. With the default margin, px = 1280 - 320 - 12 = 948.
            float px = 1280 - MenuW - rightMargin;
            UiModal.Panel(wrap, px, topY, MenuW, totalH, true);

            float yy = topY + MenuPad;
            var menuButtons = new Button[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                // A for loop shares one i across every lambda, so reading items[i] inside the
                // click handler would use the final i. The local copy binds each button to its own
                // action.
                var capturedAction = items[i].action;
                var b = Ui.Button(wrap, font, items[i].label, px + MenuPad, yy, MenuW - MenuPad * 2, MenuItemH,
                    () => capturedAction());
                Ui.SetFontSize(b, 20);
                ModalFx.RevealItem(b, wrap, i);
                menuButtons[i] = b;
                UiReturnCue.Bind(b, "menu.item." + i);
                buttons?.Add(b);
                yy += MenuItemH + MenuGap;
            }

            // The hover glide is created after the loop because it takes the full button array.
            UiMenuHoverGlide.Create(wrap, px, topY, MenuW, totalH, menuButtons);

            // A focus index outside the range, including the default -1, leaves every button
            // unfocused.
            if (focus >= 0 && focus < menuButtons.Length)
                Ui.SetButtonFocused(menuButtons[focus], true);

            return wrap;
        }

        /// <summary>中央確認モーダル。cancelFirst=true でキャンセルを左に並べる</summary>
        public static Button Confirm(Transform root, Font font, string question, string note,
            string yesLabel, Action onYes, Action onCancel,
            string cancelLabel = "やめる",
            bool cancelFirst = false,
            float width = 420f, float noteHeight = 22f)
        {
            // The backdrop is added to root before the panel, so later siblings draw over it.
            // Clicking it cancels.
            UiModal.Backdrop(root, "ConfirmBack", 0.45f, onCancel);

            float innerPad = 24;
            float buttonH = 42;
            // The height is 48 for the question, plus noteHeight + 8 when there is a note, plus
            // 16, the button row and a 20 bottom margin. With the defaults that is 156 with a note
            // and 126 without.
            float boxH = 48 + (string.IsNullOrEmpty(note) ? 0 : noteHeight + 8)
                + 16 + buttonH + 20;
            float boxX = (1280 - width) * 0.5f, boxY = (720 - boxH) * 0.5f;
            UiModal.Panel(root, boxX, boxY, width, boxH, true);

            ModalFx.RevealItem(Ui.Label(root, font, question, boxX, boxY + 22, width, 26,
                16, new Color(0.94f, 0.9f, 0.96f), TextAnchor.MiddleCenter), root, 0);
            if (!string.IsNullOrEmpty(note))
                ModalFx.RevealItem(Ui.Label(root, font, note, boxX + innerPad, boxY + 54,
                    width - innerPad * 2, noteHeight,
                    13, new Color(0.68f, 0.66f, 0.72f), TextAnchor.MiddleCenter), root, 1);

            // The two buttons share the inner width with a 12 gap. At width 420, bw =
            // (420-48-12)/2 = 180.
            float bw = (width - innerPad * 2 - 12) * 0.5f;
            float by = boxY + boxH - buttonH - 20;

            // With cancelFirst, yes moves to the right slot, offset by one button width plus the
            // gap.
            var yes = Ui.Button(root, font, yesLabel,
                boxX + innerPad + (cancelFirst ? bw + 12 : 0), by, bw, buttonH,
                () => onYes?.Invoke());
            Ui.SetFontSize(yes, 16);
            Ui.StyleButton(yes, new Color(0.42f, 0.3f, 0.16f));

            var cancel = Ui.Button(root, font, cancelLabel,
                boxX + innerPad + (cancelFirst ? 0 : bw + 12), by, bw, buttonH,
                () => onCancel?.Invoke());
            Ui.SetFontSize(cancel, 16);
            // Both buttons share reveal index 2, after the question at 0 and the note at 1.
            ModalFx.RevealItem(yes, root, 2);
            ModalFx.RevealItem(cancel, root, 2);

            // Moving cancel to yes's sibling index places it before yes in the hierarchy, matching
            // the left-to-right order on screen.
            if (cancelFirst)
                cancel.transform.SetSiblingIndex(yes.transform.GetSiblingIndex());
            // Only the yes button is returned; the caller can reach cancel only through the
            // hierarchy.
            return yes;
        }
    }
}
