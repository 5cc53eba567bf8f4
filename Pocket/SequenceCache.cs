using System;
using System.Collections;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// A cache of dialogue CG motions keyed by name. Each entry is registered with the
    /// image cache budget under a prefix given to the constructor, so separate users of
    /// the mechanism keep separate budget keys.
    /// </summary>
    internal sealed class SequenceCache
    {
        /// <summary>
        /// The number of frame load requests a prefetch issues per batch.
        /// </summary>
        internal const int WarmBatch = 8;

        private readonly string _budgetPrefix;
        /// <summary>
        /// A null value is a valid entry: it records a key that was tried and gave no motion, so it
        /// is not loaded again.
        /// </summary>
        private readonly Dictionary<string, DialogueCgMotion> _items = new Dictionary<string, DialogueCgMotion>();
        /// <summary>
        /// Keys whose load is in flight right now, so concurrent prefetches of one key share a
        /// single load.
        /// </summary>
        private readonly HashSet<string> _loading = new HashSet<string>();

        public SequenceCache(string budgetPrefix)
        {
            _budgetPrefix = budgetPrefix;
        }

        public int Count { get { return _items.Count; } }

        /// <summary>
        /// How many sequences have gone through the synchronous <see cref="GetOrLoad"/>
        /// on a cache miss. Reset by <see cref="ResetCounters"/>.
        /// </summary>
        public int SyncLoads { get; private set; }

        public void ResetCounters() { SyncLoads = 0; }

        public string BudgetKey(string key) { return _budgetPrefix + key; }

        public bool Contains(string key)
        {
            return _items.ContainsKey(key);
        }

        public bool TryGet(string key, out DialogueCgMotion motion)
        {
            // A touch is sent even on a miss, so it may name a key the budget does not hold.
            ImageCacheBudget.Touch(BudgetKey(key));
            return _items.TryGetValue(key, out motion);
        }

        public DialogueCgMotion GetOrLoad(string key, Func<DialogueCgMotion> load)
        {
            DialogueCgMotion motion;
            if (_items.TryGetValue(key, out motion))
            {
                ImageCacheBudget.Touch(BudgetKey(key));
                return motion;
            }
            // SyncLoads counts only misses. A load that throws is still counted but stores
            // nothing.
            SyncLoads++;
            motion = load();
            Store(key, motion);
            return motion;
        }

        /// <summary>
        /// Loads a sequence's frames without holding the main thread. Each frame becomes
        /// a Resources.LoadAsync request, issued in batches of <see cref="WarmBatch"/>.
        /// Frames are read forward until the first missing number. When no frame loads,
        /// the optional fallback supplies the motion. A key that another prefetch is
        /// already loading is waited for instead of loaded twice.
        /// </summary>
        public IEnumerator WarmAsync(string key, string folder, string baseName,
            Func<Sprite[], DialogueCgMotion> expand,
            Func<Action<DialogueCgMotion>, IEnumerator> fallback = null,
            bool skipFrames = false)
        {
            // The budget key is protected for the whole warm, so the entry cannot be evicted
            // between Store and the caller's use.
            using (ImageCacheBudget.Protect(BudgetKey(key)))
            {
                // The loop repeats because a load that another prefetch was running may end
                // without storing; the waiter then tries the load itself.
                while (!_items.ContainsKey(key))
                {
                    if (!_loading.Add(key))
                    {
                        while (!_items.ContainsKey(key) && _loading.Contains(key))
                            yield return null;
                        continue;
                    }

                    var load = new FrameLoad();
                    try
                    {
                        DialogueCgMotion result = null;
                        if (!skipFrames)
                        {
                            // The abort lets frame loading stop early once another path stores
                            // this key.
                            IEnumerator frames = LoadFramesAsync(folder, baseName, load, () => _items.ContainsKey(key));
                            try
                            {
                                while (frames.MoveNext())
                                    yield return frames.Current;
                            }
                            finally
                            {
                                var disposable = frames as IDisposable;
                                if (disposable != null)
                                    disposable.Dispose();
                            }
                        }
                        // Another path stored the key while this one yielded; its entry wins, and
                        // the finally block frees these frames.
                        if (_items.ContainsKey(key))
                            yield break;

                        // Frames count only when the read reached a missing number. A stop partway
                        // through leaves ended false, so a partial set is never stored.
                        if (load.ended && load.frames.Count > 0)
                        {
                            Store(key, expand(load.frames.ToArray()));
                            // Emptied because the motion now owns these sprites; otherwise the
                            // finally block would destroy them.
                            load.frames.Clear();
                            yield break;
                        }

                        if (fallback != null)
                        {
                            IEnumerator sheet = fallback(m => result = m);
                            try
                            {
                                while (sheet.MoveNext())
                                    yield return sheet.Current;
                            }
                            finally
                            {
                                var disposable = sheet as IDisposable;
                                if (disposable != null)
                                    disposable.Dispose();
                            }
                            if (_items.ContainsKey(key))
                                yield break;
                        }
                        // With no frames and no fallback result, a null entry is stored so later
                        // calls do not retry.
                        Store(key, result);
                    }
                    finally
                    {
                        _loading.Remove(key);
                        // Frees generated sprites that were never handed to a motion, such as
                        // those from an aborted or exception-interrupted load.
                        foreach (Sprite frame in load.frames)
                            ImageCacheBudget.DestroyGenerated(frame);
                    }
                }
            }
        }

        private sealed class FrameLoad
        {
            public bool ended;
            public readonly List<Sprite> frames = new List<Sprite>(64);
        }

        public void Store(string key, DialogueCgMotion motion)
        {
            // A repeated Store replaces the entry, and the budget registration for the key is made
            // again.
            _items[key] = motion;
            long bytes = motion != null && motion.IsFrames
                ? ImageCacheBudget.SizeOf(motion.frames) : 0;
            ImageCacheBudget.Register(BudgetKey(key), bytes, () =>
            {
                // The eviction callback closes over this motion, so it destroys exactly the
                // sprites stored here.
                _items.Remove(key);
                if (motion != null && motion.IsFrames)
                    foreach (Sprite sprite in motion.frames)
                        ImageCacheBudget.DestroyGenerated(sprite);
            }, motion == null ? null : motion.frames);
        }

        /// <summary>
        /// Clears a cached sequence, and any record the budget holds for it.
        /// </summary>
        public void Forget(string key)
        {
            ImageCacheBudget.Forget(BudgetKey(key));
            _items.Remove(key);
            // Clearing the in-flight mark lets a waiting prefetch stop waiting and load again.
            _loading.Remove(key);
        }

        private static Sprite QuadSprite(Texture2D t)
        {
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height),
                new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Builds a framed sequence from the textures in a resources folder, keeping
        /// those whose name starts with the prefix (all of them when it is null).
        /// Returns null when none are found.
        /// </summary>
        public static Sprite[] DrawnFrames(string folder, string prefix)
        {
            Texture2D[] tex = Resources.LoadAll<Texture2D>(folder);
            if (tex == null || tex.Length == 0)
                return null;
            var list = new List<Texture2D>(tex.Length);
            for (int i = 0; i < tex.Length; i++)
                if (prefix == null || tex[i].name.StartsWith(prefix, StringComparison.Ordinal))
                    list.Add(tex[i]);
            if (list.Count == 0)
                return null;
            // Trailing-number order where both names have one, so `_10` sorts after
            // `_9`. A name without one falls back to ordinal order.
            list.Sort((a, b) =>
            {
                int na = TrailingNumber(a.name);
                int nb = TrailingNumber(b.name);
                // If either name lacks a number, the pair compares ordinally, so a mixed list can
                // be ordered inconsistently.
                return na < 0 || nb < 0
                    ? string.CompareOrdinal(a.name, b.name)
                    : na.CompareTo(nb);
            });
            var frames = new Sprite[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                Texture2D t = list[i];
                frames[i] = QuadSprite(t);
                frames[i].name = t.name;
            }
            return frames;
        }

        private static int TrailingNumber(string name)
        {
            // An unparsable tail such as `_01x` yields -1, so the sort above falls
            // back to ordinal order.
            int cut = name.LastIndexOf('_');
            // A name with no underscore, or one ending in an underscore, has no number.
            if (cut < 0 || cut == name.Length - 1)
                return -1;
            int n;
            return int.TryParse(name.Substring(cut + 1), out n) ? n : -1;
        }

        private static IEnumerator LoadFramesAsync(string folder, string baseName,
            FrameLoad load, Func<bool> abort)
        {
            var batch = new ResourceRequest[WarmBatch];
            // Frame names are baseName_00, baseName_01, and so on, two digits minimum; batch i = 8
            // requests 08 through 15.
            for (int i = 0; !load.ended; i += WarmBatch)
            {
                for (int slot = 0; slot < WarmBatch; slot++)
                    batch[slot] = Resources.LoadAsync<Texture2D>(
                        string.Format("{0}/{1}_{2:00}", folder, baseName, i + slot));
                // Only the last request is awaited. A missing frame past the end does not stop the
                // rest of the batch from finishing.
                yield return batch[WarmBatch - 1];
                if (abort())
                    yield break;
                for (int slot = 0; slot < WarmBatch; slot++)
                {
                    // The first missing frame ends the sequence, and the frames after it in the
                    // batch are ignored.
                    if (!(batch[slot].asset is Texture2D t))
                    {
                        load.ended = true;
                        break;
                    }
                    Sprite frame = QuadSprite(t);
                    frame.name = t.name;
                    load.frames.Add(frame);
                }
            }
        }
    }
}
