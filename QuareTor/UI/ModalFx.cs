/*
 * Keeps per-key timelines for modal open and close animations in a static dictionary tied to a
 * persistent Runner object, so wrappers rebuilt under the same key share one clock. Wrap creates a
 * full-screen CanvasGroup wrapper that reads Progress and Closing for its key every frame to set
 * alpha, input and offset, and Revealer items stagger themselves from their wrapper's key and
 * delay. Close stamps a close time, and once that time has elapsed the Runner marks the timeline
 * closed and fires the callback. All timing uses unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// モーダルと出現演出の時間軸を文字列キーで持つ。描き直しても同じキーの包みは同じ時計で動く。
    /// Pending は未出現、Opened で出現を始め、Complete で出現済み、Close で消えてから知らせる。
    /// 登録のないキーは出現済みとして描く。
    /// </summary>
    public static class ModalFx
    {
        const float DefaultInSec = 0.18f;
        const float CloseSec = 0.14f;
        // 次のモーダルへ引き継ぐ閉じは短くする。
        const float HandoffCloseSec = 0.08f;
        const float RevealSec = 0.16f;
        /// <summary>
        /// Item 3 starts 3 × 0.04 = 0.12 s after its wrapper's delay.
        /// </summary>
        const float RevealStaggerSec = 0.04f;

        sealed class Timeline
        {
            // NaN は未出現、-∞ は出現済み。
            public float OpenedAt = float.NaN;
            /// <summary>
            /// NaN means no close has been requested.
            /// </summary>
            public float CloseAt = float.NaN;
            public float CloseSec;
            /// <summary>
            /// The Runner sets this when the close time has passed, and from then on Closing
            /// reports 1.
            /// </summary>
            public bool Closed;
            public Transform Root;
            public Action OnClosed;
        }

        static readonly Dictionary<string, Timeline> _lines = new Dictionary<string, Timeline>();
        static Runner _runner;

        // The runner lives for one world; once it is gone (a reset destroyed it) the old
        // timelines are stale, so they go with it.
        static Dictionary<string, Timeline> Lines
        {
            get
            {
                if (_runner == null)
                {
                    // Timelines from the previous runner are dropped before the new runner is
                    // created, so no stale close fires in the new world.
                    _lines.Clear();
                    var go = new GameObject("ModalFx");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _runner = go.AddComponent<Runner>();
                }
                return _lines;
            }
        }

        static Timeline Reset(string key)
        {
            var line = new Timeline();
            // Any existing timeline is replaced, so a close that was in progress and its callback
            // are discarded.
            Lines[key] = line;
            return line;
        }

        /// <summary>出現前の対象として登録する（包みは見えない）。</summary>
        public static void Pending(string key) => Reset(key);

        /// <summary>出現の時計をいま始める。</summary>
        public static void Opened(string key) => Reset(key).OpenedAt = Time.unscaledTime;

        /// <summary>出現を済んだことにする。</summary>
        public static void Complete(string key) => Reset(key).OpenedAt = float.NegativeInfinity;

        public static void Forget(string key)
        {
            // This reads _lines directly, so forgetting a key never creates the runner.
            if (key != null) _lines.Remove(key);
        }

        /// <summary>Opened からの秒。始まっていなければ -∞、出現済みなら +∞。</summary>
        public static float Elapsed(string key)
        {
            // An unregistered or pending key gives -∞. A completed key gives the current time
            // minus -∞, which is +∞.
            if (key == null || !_lines.TryGetValue(key, out Timeline line) || float.IsNaN(line.OpenedAt))
                return float.NegativeInfinity;
            return Time.unscaledTime - line.OpenedAt;
        }

        /// <summary>
        /// root の下に全面の包み "Modal_"+key を作る。透明度と動きは key の時計に従う。
        /// duration が負なら既定の秒。drop なら上から降りる（ドロップダウン）。
        /// </summary>
        public static Transform Wrap(Transform root, string key, float delay = 0f, float duration = -1f, bool drop = false)
        {
            // A key whose close has finished is being drawn again without Opened: show it at once.
            if (Lines.TryGetValue(key, out Timeline line) && line.Closed) _lines.Remove(key);
            var go = new GameObject("Modal_" + key, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(root, false);
            // The wrapper covers a fixed 1280×720 area.
            Ui.PlaceTopLeft((RectTransform)go.transform, 0f, 0f, 1280f, 720f);
            var wrapper = go.AddComponent<Wrapper>();
            wrapper.Key = key;
            wrapper.Delay = delay;
            // Any negative duration selects 0.18 s. A duration of 0 makes Progress jump straight
            // from 0 to 1 once the delay passes.
            wrapper.Duration = duration < 0f ? DefaultInSec : duration;
            wrapper.Drop = drop;
            // Applying immediately gives the first frame the right alpha and input state instead
            // of the CanvasGroup defaults.
            wrapper.Apply();
            return go.transform;
        }

        /// <summary>root の下の key の包みを、時計をいまから始め直して出し直す。</summary>
        public static void Reopen(Transform root, string key)
        {
            // Opened replaces the timeline, so a pending close on this key is cancelled without
            // its callback.
            Opened(key);
            RefreshTimeline(root, key);
        }

        /// <summary>root の下の key の包みへ、いまの時計をすぐ反映する。</summary>
        public static void RefreshTimeline(Transform root, string key)
        {
            if (root == null) return;
            // Inactive wrappers are included in the search.
            foreach (Wrapper w in root.GetComponentsInChildren<Wrapper>(true))
                if (w.Key == key) w.Apply();
        }

        /// <summary>
        /// key の包みを消してから onClosed を一度だけ呼ぶ。root が先に壊れたら呼ばない。
        /// handoff は次のモーダルへ引き継ぐ閉じで、短く済ませる。
        /// </summary>
        public static void Close(Transform root, string key, Action onClosed, bool handoff = false)
        {
            if (!Lines.TryGetValue(key, out Timeline line))
            {
                line = Reset(key);
                // Closing an unregistered key starts its fade from fully shown.
                line.OpenedAt = float.NegativeInfinity;
            }
            line.CloseAt = Time.unscaledTime;
            // Under ReduceUiMotion the close takes 0 s, so Closing returns 1 at once and the
            // Runner fires on its next Update. Otherwise a close takes 0.14 s, or 0.08 s for a
            // handoff.
            line.CloseSec = GameSettings.ReduceUiMotion ? 0f : handoff ? HandoffCloseSec : CloseSec;
            // Clearing the flag lets a key whose earlier close has finished be closed again and
            // call back again.
            line.Closed = false;
            line.Root = root;
            line.OnClosed = onClosed;
            RefreshTimeline(root, key);
        }

        /// <summary>包みの中の項目を index 番目として少し遅らせて出す。</summary>
        public static void RevealItem(Component item, Transform root, int index)
        {
            Reveal(item, root, index, false);
        }

        /// <summary>罫線を左から伸ばして出す。</summary>
        public static void RevealLine(Graphic line, Transform root, int order = 0)
        {
            Reveal(line, root, order, true);
        }

        static void Reveal(Component item, Transform root, int index, bool line)
        {
            // The wrapper is looked up from root upward, including root itself. An item placed
            // outside any wrapper is left as it is.
            Wrapper wrapper = root != null ? root.GetComponentInParent<Wrapper>() : null;
            if (item == null || wrapper == null) return;
            var fx = item.gameObject.AddComponent<Revealer>();
            fx.Wrapper = wrapper;
            fx.Delay = wrapper.Delay + index * RevealStaggerSec;
            fx.Line = line;
            fx.Apply();
        }

        /// <summary>0..1 の出現の進み。登録がないか出現済みなら 1、未出現なら 0。</summary>
        static float Progress(string key, float delay, float duration)
        {
            if (key == null || !_lines.TryGetValue(key, out Timeline line)) return 1f;
            // A key that has not opened stays at 0 even under ReduceUiMotion, because that check
            // comes afterwards.
            if (float.IsNaN(line.OpenedAt)) return 0f;
            if (GameSettings.ReduceUiMotion) return 1f;
            float t = Time.unscaledTime - line.OpenedAt - delay;
            // Opened 0.1 s ago with delay 0 and duration 0.18, the progress is 0.556. Before the
            // delay has passed, t is negative and clamps to 0.
            return duration <= 0f ? (t >= 0f ? 1f : 0f) : Mathf.Clamp01(t / duration);
        }

        /// <summary>0..1 の閉じの進み。閉じていなければ 0。</summary>
        static float Closing(string key)
        {
            if (key == null || !_lines.TryGetValue(key, out Timeline line)) return 0f;
            if (line.Closed) return 1f;
            if (float.IsNaN(line.CloseAt)) return 0f;
            // Halfway through a 0.14 s close, at 0.07 s, this returns 0.5.
            return line.CloseSec <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - line.CloseAt) / line.CloseSec);
        }

        /// <summary>
        /// 0.5 maps to 1 − 0.125 = 0.875, so most of the motion happens early.
        /// </summary>
        static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        /// <summary>閉じ終えた時計の知らせを出す。</summary>
        sealed class Runner : MonoBehaviour
        {
            readonly List<Timeline> _done = new List<Timeline>();

            void Update()
            {
                // Finished timelines are collected first and called back afterwards, so callbacks
                // that change _lines do not break this enumeration.
                foreach (Timeline line in _lines.Values)
                    if (!line.Closed && !float.IsNaN(line.CloseAt)
                        && Time.unscaledTime - line.CloseAt >= line.CloseSec)
                        _done.Add(line);
                if (_done.Count == 0) return;
                Timeline[] done = _done.ToArray();
                _done.Clear();
                foreach (Timeline line in done)
                {
                    // Closed is set and the callback cleared before the call, so each close fires
                    // its callback at most once.
                    line.Closed = true;
                    Action onClosed = line.OnClosed;
                    line.OnClosed = null;
                    // A screen destroyed while its modal was closing is not called back.
                    if (line.Root != null) onClosed?.Invoke();
                }
            }
        }

        sealed class Wrapper : MonoBehaviour
        {
            internal string Key;
            internal float Delay, Duration;
            internal bool Drop;
            CanvasGroup _group;
            RectTransform _rt;

            void Update() => Apply();

            internal void Apply()
            {
                if (_group == null) { _group = GetComponent<CanvasGroup>(); _rt = (RectTransform)transform; }
                float t = Progress(Key, Delay, Duration);
                float c = Closing(Key);
                float e = EaseOut(t);
                // At full progress and halfway through closing, alpha is 1 × 0.5 = 0.5.
                _group.alpha = e * (1f - c);
                // Input is taken only once the wrapper has started and while it is not closing.
                _group.blocksRaycasts = _group.interactable = t > 0f && c <= 0f;
                // ドロップダウンは上から、ほかは下から寄る。
                Vector2 pos = new Vector2(0f, (1f - e) * (Drop ? 12f : -10f));
                // At progress 0 a dropdown sits 12 units up and other wrappers sit 10 units down,
                // and both reach 0 at progress 1.
                if (_rt.anchoredPosition != pos) _rt.anchoredPosition = pos;
            }
        }

        sealed class Revealer : MonoBehaviour
        {
            internal Wrapper Wrapper;
            internal float Delay;
            internal bool Line;
            CanvasGroup _group;

            void Update() => Apply();

            internal void Apply()
            {
                if (Wrapper == null) return;
                // Revealers follow only the open progress. During a close they fade with the
                // wrapper, because nested CanvasGroup alphas multiply.
                float e = EaseOut(Progress(Wrapper.Key, Delay, RevealSec));
                if (Line)
                {
                    transform.localScale = new Vector3(e, 1f, 1f);
                }
                else
                {
                    if (_group == null) _group = GetComponent<CanvasGroup>();
                    // An item that has no CanvasGroup gets one, so it can be faded without
                    // affecting its siblings.
                    if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
                    _group.alpha = e;
                }
            }
        }
    }
}
