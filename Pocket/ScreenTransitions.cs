using System;
using System.Collections;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>
    /// The game's screen changers. They swap the scene or the view held inside the
    /// screen, and there are two kinds of clear. The <see cref="SwapScreen(Action)"/>
    /// family fades to black, runs the swap, starts an unused-asset sweep, and reveals
    /// once the sweep is complete and any hold condition passes.
    /// <see cref="CrossfadeScreen"/> holds the previous picture over a same-scene
    /// rebuild. It grabs the last frame, runs the swap, and draws the new tree for one
    /// frame under the grab. It then fades the grab away on an eased curve. It falls
    /// back to <see cref="SwapScreen(Action)"/> when there is no runtime host, and
    /// refuses while <see cref="SwapBusy"/>.
    /// </summary>
    public static class ScreenTransitions
    {
        /// <summary>
        /// The running crossfade, kept so a session reset can dispose it; null when none runs.
        /// </summary>
        private static OwnedRoutine _crossfadeRoutine;

        /// <summary>
        /// Every black screen swap goes through one routine and this sweep tracker. That
        /// way, asset unloads are requested only after a swap, and only as often as the
        /// tracker allows.
        /// </summary>
        internal static float MinSweepIntervalSec { get { return _sweep.MinIntervalSec; } set { _sweep.MinIntervalSec = value; } }

        internal static long SweepReleaseThresholdBytes { get { return _sweep.ReleaseThresholdBytes; } set { _sweep.ReleaseThresholdBytes = value; } }

        internal static int SweepRequests { get { return _sweep.Requests; } }

        /// <summary>
        /// Always zero: a swap only requests an asset unload and never forces a collection.
        /// </summary>
        internal static int Collects { get { return 0; } }

        internal static int Unloads { get { return _sweep.Unloads; } }

        internal static bool SweepComplete { get { return _sweep.Complete; } }

        internal static bool ShouldSweep(long releasedBytes, float elapsed)
        { return _sweep.ShouldSweep(releasedBytes, elapsed); }

        internal static bool SweepNeeded() { return _sweep.Needed; }

        internal static void ResetSweepForTests()
        {
            _sweep.ResetForTests();
            // Resetting the tracker also tells the image budget a sweep began, so both sides start
            // from the same point.
            ImageCacheBudget.SweepStarted();
        }

        internal static void StartSweep()
        {
            GlobalRuntime runtime = GlobalRuntime.Instance;
            // Outside play mode, or with no runtime host, there is no coroutine runner, so the
            // routine's first step runs inline.
            bool play = runtime != null && Application.isPlaying;
            OwnedRoutine routine = _sweep.Begin(play);
            if (play)
            {
                runtime.StartCoroutine(routine);
                return;
            }
            // Only the first step runs here, so a routine that yields does not finish in this
            // call.
            routine.MoveNext();
        }

        /// <summary>
        /// True while a swap's routine runs, so a second request cannot stack a second
        /// swap. Set when a swap starts, cleared when it completes or is reset.
        /// </summary>
        public static bool SwapBusy { get; internal set; }

        /// <summary>
        /// True from the first frame of a screen's new content until the transition
        /// has fully finished.
        /// </summary>
        public static bool Revealing { get; private set; }

        /// <summary>
        /// Clears to black with the screen swap timings, swaps, and reveals. Returns
        /// false without doing anything while <see cref="SwapBusy"/>.
        /// </summary>
        public static bool SwapScreen(Action swap)
        {
            return SwapScreen(
                swap,
                UxTuning.ScreenSwapOutSec,
                UxTuning.ScreenSwapInSec);
        }

        /// <summary>Same as <see cref="SwapScreen(Action)"/>, but with the scene-end timings.</summary>
        public static bool SwapScreenAfterScene(Action swap)
        {
            return SwapScreen(
                swap,
                UxTuning.SceneEndOutSec,
                UxTuning.SceneEndInSec);
        }

        public static bool SwapScreenAfterScene(Action swap, Func<bool> holdUntil)
        {
            return SwapBlack(swap, UxTuning.SceneEndOutSec, UxTuning.SceneEndInSec,
                holdUntil);
        }

        public static bool SwapScreen(Action swap, Func<bool> holdUntil)
        {
            return SwapBlack(swap, UxTuning.ScreenSwapOutSec,
                UxTuning.ScreenSwapInSec, holdUntil);
        }

        public static bool SwapScreen(Action swap, float outSec, float inSec)
        {
            return SwapBlack(swap, outSec, inSec, null);
        }

        private static bool SwapBlack(Action swap, float outSec, float inSec,
            Func<bool> holdUntil)
        {
            // Refusing instead of queueing keeps a second black clear from starting while the
            // first still owns the cursor and the sweep.
            if (SwapBusy)
                return false;
            // Busy is set before the fade starts, so a swap action that asks for another swap is
            // refused.
            BeginBlackSwap();
            try
            {
                ScreenFx.FadeThroughBlack(() =>
                {
                    try
                    {
                        // The sweep starts after the swap so the assets the old screen held are
                        // already unreferenced.
                        swap();
                        StartSweep();
                    }
                    catch
                    {
                        // A throwing swap or hold check would leave the screen black with SwapBusy
                        // stuck; the reset clears both before the exception goes on.
                        ResetSession();
                        throw;
                    }
                },
                Mathf.Max(0.01f, outSec),
                Mathf.Max(0.01f, inSec),
                () =>
                {
                    try
                    {
                        // The reveal waits on the unload finishing first, then on the caller's
                        // hold; a null hold means only the sweep gates it.
                        return SweepComplete && (holdUntil == null || holdUntil());
                    }
                    catch
                    {
                        ResetSession();
                        throw;
                    }
                },
                EndBlackSwap,
                () => Revealing = true);
            }
            catch
            {
                ResetSession();
                throw;
            }
            return true;
        }

        private static void BeginBlackSwap()
        {
            SwapBusy = true;
            Revealing = false;
            CursorManager.Suppressed = true;
        }

        private static void EndBlackSwap()
        {
            SwapBusy = false;
            Revealing = false;
            CursorManager.Suppressed = false;
        }

        private static readonly TransitionAssetSweep _sweep =
            new TransitionAssetSweep(
                () => ImageCacheBudget.PendingReleaseBytes,
                () => Time.unscaledTime,
                ImageCacheBudget.SweepStarted,
                UnloadUnusedAssets);

        /// <summary>
        /// The returned check polls the same unload request, so the tracker can tell when the sweep
        /// is complete.
        /// </summary>
        private static Func<bool> UnloadUnusedAssets()
        {
            AsyncOperation operation = Resources.UnloadUnusedAssets();
            return () => operation.isDone;
        }

        /// <summary>
        /// A scene change through black, with the scene swap timings and an optional
        /// hold before the reveal.
        /// </summary>
        public static bool SwapScreenScene(Action swap, Func<bool> holdUntil = null)
        {
            return SwapBlack(swap, UxTuning.SceneSwapOutSec, UxTuning.SceneSwapInSec,
                holdUntil);
        }

        /// <summary>Drops any in-flight crossfade without running its cleanup. Safe only from a dying session, as in <see cref="ResetSession"/>.</summary>
        internal static void CancelCrossfade()
        {
            if (_crossfadeRoutine != null)
                _crossfadeRoutine.Dispose();
            _crossfadeRoutine = null;
            // Both flags clear even when no crossfade was running, since a black swap may also be
            // cut short by a reset.
            SwapBusy = Revealing = false;
        }

        /// <summary>
        /// Drops every transition coroutine and dim pass. Scene-session boundaries may call this only
        /// when the old PlayerLoop session dies in the same frame, because the dead host already owns
        /// coroutine disposal and only its static handles become unsafe in the next playmode.
        /// </summary>
        internal static void ResetSession()
        {
            CancelCrossfade();
            // The order here is: the crossfade first, then the fades, then the cursor, then the
            // sweep. Each dropped routine can no longer restore state, so the reset restores it.
            ScreenFx.CancelAll();
            CursorManager.Suppressed = false;
            _sweep.ResetSession();
        }

        public static bool CrossfadeScreen(Action swap)
        {
            if (SwapBusy)
                return false;
            GlobalRuntime runtime = GlobalRuntime.Instance;
            // Without a runtime host there is nothing to run the crossfade on: route
            // the request to the plain swap rather than failing to clear at all.
            if (runtime == null)
                return SwapScreen(swap);
            // Busy is set before the coroutine starts, so a second request in the same frame is
            // refused.
            SwapBusy = true;
            _crossfadeRoutine = new OwnedRoutine(
                CrossfadeCo(swap));
            runtime.StartCoroutine(_crossfadeRoutine);
            return true;
        }

        private static IEnumerator CrossfadeCo(Action swap)
        {
            // The last frame this picture drew, before the new content touches the tree.
            yield return new WaitForEndOfFrame();

            GameObject go = null;
            RenderTexture capture = null;
            try
            {
                int w = Screen.width;
                int h = Screen.height;
                // A zero-sized screen cannot be grabbed. The swap still runs, with no fade, and
                // the finally block clears the busy flag.
                if (w < 1 || h < 1)
                {
                    swap();
                    yield break;
                }

                // A temporary texture must be returned with ReleaseTemporary, which the finally
                // block does on every exit.
                capture = RenderTexture.GetTemporary(
                    w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                ScreenShot.Capture(capture);

                // A second Canvas, drawn last, carrying nothing but the grab.
                go = new GameObject(
                    "CrossfadeFx", typeof(Canvas), typeof(GraphicRaycaster));
                Canvas c = go.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high fixed sorting order, within the 16-bit range, so the grab draws over the
                // ordinary interface canvases.
                c.sortingOrder = 32000;

                var raw = new GameObject("Shot", typeof(RectTransform), typeof(RawImage))
                    .GetComponent<RawImage>();
                raw.transform.SetParent(go.transform, false);
                var rt = (RectTransform)raw.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                raw.texture = capture;
                // The grab catches clicks, so the half-hidden old screen's buttons below it cannot
                // be pressed during the fade.
                raw.raycastTarget = true;

                swap();

                // One frame, so the fresh tree is laid out and its textures are up
                // before they get to be seen.
                yield return null;
                Revealing = true;
                float t0 = Time.unscaledTime;
                // The duration is floored at 0.05 seconds; a zero setting still gives a few frames
                // of fade.
                float dur = Mathf.Max(0.05f, UxTuning.CrossfadeSec);
                while (true)
                {
                    float k = (Time.unscaledTime - t0) / dur;
                    if (k >= 1f)
                        break;
                    // Smoothstep: the value at k = 0.5 is 0.5, with zero slope at both ends; for
                    // example, k = 0.25 gives 0.15625.
                    float e = k * k * (3f - 2f * k);
                    Ui.SetColorAlpha(raw, 1f - e);
                    yield return null;
                }
            }
            finally
            {
                if (go != null)
                {
                    // Deactivated at once because Destroy only takes effect at the end of the
                    // frame.
                    go.SetActive(false);
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(go);
                    else
                        UnityEngine.Object.DestroyImmediate(go);
                }
                if (capture != null)
                    RenderTexture.ReleaseTemporary(capture);
                capture = null;
                // Runs on a normal end, on an exception thrown by the swap, and when the routine
                // is disposed early.
                SwapBusy = false;
                Revealing = false;
            }
        }
    }
}
