/*
 * Drives a single full-screen black board that every fade shares, on an overlay canvas created on
 * first use and kept across scene loads. Each fade call adds a Fade record to a shared list and
 * runs its routine on a hidden runner. Paint sets the board's alpha to the largest alpha in the
 * list and hides the board at zero. Ramps advance with unscaled time. A fade is removed from the
 * list in a finally block, so the board also clears when a callback throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// 全画面の暗転。一番手前のキャンバスの黒い板の透明度を、止まっている間も進む時間で動かす。
    /// 暗転していないときは板を消しておく。重なった暗転は濃い方が勝つ。
    /// </summary>
    public static class ScreenFx
    {
        /// <summary>
        /// A class rather than a struct, so the running routine and Paint read the same alpha
        /// through the list.
        /// </summary>
        sealed class Fade { public float Alpha; }

        /// <summary>
        /// Holds every fade still running; their order does not matter because Paint takes the
        /// maximum.
        /// </summary>
        static readonly List<Fade> _fades = new List<Fade>();
        static Runner _runner;
        static Image _black;

        /// <summary>黒から明ける（起動直後の最初の画面）。</summary>
        public static void FadeFromBlack()
        {
            var fade = new Fade { Alpha = 1f };
            // Because the fade starts at alpha 1, Run skips the darkening ramp and goes straight
            // to the reveal.
            Start(fade, Run(fade, null, 0f, UxTuning.ScreenSwapInSec, null, null, null));
        }

        /// <summary>
        /// outSec で暗転し、黒の間に atBlack を呼び、holdUntil が true になるまで待ってから onRevealStart を呼んで
        /// inSec で明け、明け切ったら onDone を呼ぶ。
        /// </summary>
        public static void FadeThroughBlack(Action atBlack, float outSec, float inSec, Func<bool> holdUntil = null,
            Action onDone = null, Action onRevealStart = null)
        {
            var fade = new Fade();
            Start(fade, Run(fade, atBlack, outSec, inSec, holdUntil, onDone, onRevealStart));
        }

        /// <summary>進行中の暗転をすべて、知らせなしで捨てて板を消す。</summary>
        public static void CancelAll()
        {
            // Stopping the coroutines drops fades partway through their ramps without calling any
            // callbacks, so the list is cleared here as well.
            if (_runner != null) _runner.StopAllCoroutines();
            _fades.Clear();
            Paint();
        }

        static void Start(Fade fade, IEnumerator routine)
        {
            if (_runner == null)
            {
                // A runner destroyed by a reset leaves stale fades behind.
                _fades.Clear();
                var go = new GameObject("ScreenFx", typeof(Canvas), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The highest 16-bit sorting order puts this overlay canvas in front of other
                // overlay canvases.
                canvas.sortingOrder = short.MaxValue;
                _runner = go.AddComponent<Runner>();
                var black = new GameObject("ScreenFxBlack", typeof(RectTransform), typeof(Image));
                black.transform.SetParent(go.transform, false);
                var rt = (RectTransform)black.transform;
                // Stretched anchors with a zero sizeDelta make the board cover the whole canvas.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.sizeDelta = Vector2.zero;
                _black = black.GetComponent<Image>();
                // The board takes clicks, so nothing under a fade can be pressed.
                _black.raycastTarget = true;
            }
            // Painting right after the add applies the new fade's alpha in the same frame, so
            // FadeFromBlack is black at once.
            _fades.Add(fade);
            Paint();
            _runner.StartCoroutine(routine);
        }

        static IEnumerator Run(Fade fade, Action atBlack, float outSec, float inSec, Func<bool> holdUntil,
            Action onDone, Action onRevealStart)
        {
            try
            {
                // The nested Ramp routine is yielded, so Unity finishes it before this routine
                // continues.
                if (fade.Alpha < 1f) yield return Ramp(fade, 0f, 1f, outSec);
                atBlack?.Invoke();
                if (holdUntil != null)
                    while (!holdUntil()) yield return null;
                onRevealStart?.Invoke();
                yield return Ramp(fade, 1f, 0f, inSec);
            }
            finally
            {
                // Repainting after the removal lets any other fade still in the list keep the
                // board dark.
                _fades.Remove(fade);
                Paint();
            }
            // onDone runs after the finally block, so this fade is already gone from the list when
            // it is called, and it is skipped if the routine throws.
            onDone?.Invoke();
        }

        static IEnumerator Ramp(Fade fade, float from, float to, float sec)
        {
            // For example, with sec 0.5 and steady 0.1 s frames, t takes the values 0 to 0.4 and
            // the alpha moves in fifths; after the loop the alpha snaps to the target. A sec of
            // zero or less skips the loop and snaps at once.
            for (float t = 0f; t < sec; t += Time.unscaledDeltaTime)
            {
                fade.Alpha = Mathf.Lerp(from, to, t / sec);
                Paint();
                yield return null;
            }
            fade.Alpha = to;
            Paint();
        }

        static void Paint()
        {
            // Until the first Start creates the board, there is nothing to paint.
            if (_black == null) return;
            float alpha = 0f;
            foreach (Fade fade in _fades) alpha = Mathf.Max(alpha, fade.Alpha);
            _black.color = new Color(0f, 0f, 0f, alpha);
            bool show = alpha > 0f;
            // Deactivating the board at zero alpha also stops it from catching clicks once every
            // fade has ended.
            if (_black.gameObject.activeSelf != show) _black.gameObject.SetActive(show);
        }

        /// <summary>
        /// An empty component that exists only so the static class can host coroutines.
        /// </summary>
        sealed class Runner : MonoBehaviour { }
    }
}
