/*
 * Tracks the pixel memory of runtime images by string key and evicts the least recently used
 * entries once their total passes the budget. Register replaces any earlier entry for the key,
 * stamps the new one from a rising clock, maps its sprites back to it and trims. Touch and
 * KeepAlive restamp an entry so it ranks as recently used. Trim repeatedly removes the oldest
 * entry that no Protection counts and no live keeper holds, until the total fits or nothing can
 * go. Each removal adds its bytes to PendingReleaseBytes and then runs the entry's eviction
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuareTor.UI
{
    /// <summary>
    /// 実行中に読んだり作ったりした絵の容量の予算。登録した鍵の合計が予算を超えると、守られていない
    /// もののうち最も長く使われていないものから追い出す（onEvict を呼ぶ）。Protect された鍵と、
    /// KeepAlive の持ち主が生きている絵は追い出さない。追い出した容量は次の掃除の開始まで
    /// PendingReleaseBytes に積む。
    /// </summary>
    public static class ImageCacheBudget
    {
        /// <summary>
        /// 192 &lt;&lt; 20 is 192 × 1,048,576 = 201,326,592 bytes.
        /// </summary>
        const long BudgetBytes = 192L << 20;

        sealed class Entry
        {
            public string Key;
            public long Bytes;
            public Action OnEvict;
            public Sprite[] Sprites;
            /// <summary>
            /// This is a stamp from _clock. A smaller value means the entry was used longer ago,
            /// and Trim evicts the smallest unheld one first.
            /// </summary>
            public long Used;
            /// <summary>
            /// Destroyed owners stay in this list until Held prunes them.
            /// </summary>
            public List<GameObject> Keepers;
        }

        static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Sprites are matched by identity, and each sprite maps to the most recent entry that
        /// registered it.
        /// </summary>
        static readonly Dictionary<Sprite, Entry> _bySprite = new Dictionary<Sprite, Entry>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// This holds a reference count per key across all Protection objects. A key that is absent
        /// here has a count of zero and is not protected.
        /// </summary>
        static readonly Dictionary<string, int> _protected = new Dictionary<string, int>();
        /// <summary>
        /// _total is the sum of Bytes over all registered entries, and Register, Remove and Trim
        /// keep it in step.
        /// </summary>
        static long _clock, _total;

        /// <summary>追い出したが、まだ掃除（UnloadUnusedAssets）の始まっていない容量。</summary>
        public static long PendingReleaseBytes { get; private set; }

        /// <summary>掃除が始まった。積んでいた容量はそれで返る。</summary>
        public static void SweepStarted() => PendingReleaseBytes = 0;

        /// <summary>鍵を bytes で登録する（同じ鍵の前の登録は置き換える）。sprites は KeepAlive で引くための絵。</summary>
        public static void Register(string key, long bytes, Action onEvict, Sprite[] sprites)
        {
            // The old entry is removed first so its bytes and sprite mappings are not counted
            // twice. A replaced entry does not get its eviction callback.
            Forget(key);
            // Negative sizes count as 0, so they cannot lower the total.
            var entry = new Entry { Key = key, Bytes = Math.Max(0L, bytes), OnEvict = onEvict, Sprites = sprites, Used = ++_clock };
            _entries[key] = entry;
            _total += entry.Bytes;
            if (sprites != null)
                foreach (Sprite sprite in sprites)
                    if (sprite != null) _bySprite[sprite] = entry;
            // The new entry has the newest stamp, so it goes last, but it can still go. A single
            // 200 MiB registration with nothing else held is evicted here, and its callback runs
            // before Register returns.
            Trim();
        }

        /// <summary>登録を追い出しの知らせなしで消す。</summary>
        public static void Forget(string key)
        {
            if (key != null && _entries.TryGetValue(key, out Entry entry)) Remove(entry);
        }

        /// <summary>使ったことを記す。知らない鍵は無視する。</summary>
        public static void Touch(string key)
        {
            // Touch only restamps and does not trim.
            if (key != null && _entries.TryGetValue(key, out Entry entry)) entry.Used = ++_clock;
        }

        /// <summary>owner が生きている間、sprite を含む登録を追い出さない。</summary>
        public static void KeepAlive(GameObject owner, Sprite sprite)
        {
            if (owner == null || sprite == null || !_bySprite.TryGetValue(sprite, out Entry entry)) return;
            (entry.Keepers ??= new List<GameObject>()).Add(owner);
            entry.Used = ++_clock;
        }

        /// <summary>絵の画素の容量（同じテクスチャは一度だけ数える）。</summary>
        public static long SizeOf(Sprite[] sprites)
        {
            long bytes = 0;
            var seen = new HashSet<Texture2D>(ReferenceEqualityComparer.Instance);
            if (sprites != null)
                foreach (Sprite sprite in sprites)
                    if (sprite != null && sprite.texture != null && seen.Add(sprite.texture))
                        bytes += (long)sprite.texture.width * sprite.texture.height * 4;
            return bytes;
        }

        /// <summary>実行中に作った絵やテクスチャを壊す。</summary>
        public static void DestroyGenerated(Object generated)
        {
            if (generated == null) return;
            // Outside play mode Destroy cannot be used, so the object is destroyed immediately
            // instead.
            if (Application.isPlaying) Object.Destroy(generated);
            else Object.DestroyImmediate(generated);
        }

        public static IDisposable Protect(string key) => new Protection(new[] { key });

        public static IDisposable Protect(IEnumerable<string> keys) => new Protection(keys);

        /// <summary>鍵の組を守る。Update で組を差し替え、Dispose で手放す。</summary>
        public sealed class Protection : IDisposable
        {
            string[] _keys = Array.Empty<string>();

            public Protection(IEnumerable<string> keys) => Update(keys);

            public void Update(IEnumerable<string> keys)
            {
                // The new keys are counted before the old ones are released, so shared keys stay held.
                string[] next = keys.Where(k => k != null).Distinct().ToArray();
                // Going from {a,b} to {b,c}, b's count goes 1→2→1 and never reaches zero, so b is
                // never left evictable in between.
                foreach (string key in next) Count(key, 1);
                foreach (string key in _keys) Count(key, -1);
                _keys = next;
                // Keys that were just released may now be evictable, so the budget is rechecked.
                Trim();
            }

            /// <summary>
            /// After the first Dispose, _keys is empty, so a second Dispose changes no counts.
            /// </summary>
            public void Dispose() => Update(Array.Empty<string>());
        }

        static void Count(string key, int delta)
        {
            _protected.TryGetValue(key, out int n);
            n += delta;
            // Counts that drop to zero are removed, which keeps ContainsKey equivalent to "held".
            if (n > 0) _protected[key] = n;
            else _protected.Remove(key);
        }

        static bool Held(Entry entry)
        {
            if (_protected.ContainsKey(entry.Key)) return true;
            if (entry.Keepers == null) return false;
            // Unity's null check catches destroyed owners, so an entry whose keepers have all been
            // destroyed becomes evictable.
            entry.Keepers.RemoveAll(owner => owner == null);
            return entry.Keepers.Count > 0;
        }

        static void Remove(Entry entry)
        {
            _entries.Remove(entry.Key);
            _total -= entry.Bytes;
            if (entry.Sprites != null)
                foreach (Sprite sprite in entry.Sprites)
                    if (sprite != null && _bySprite.TryGetValue(sprite, out Entry owner) && owner == entry)
                        _bySprite.Remove(sprite);
        }

        static void Trim()
        {
            while (_total > BudgetBytes)
            {
                Entry victim = null;
                foreach (Entry entry in _entries.Values)
                    if ((victim == null || entry.Used < victim.Used) && !Held(entry)) victim = entry;
                // When every entry is held, trimming stops even though the total is still over
                // budget.
                if (victim == null) return;
                Remove(victim);
                PendingReleaseBytes += victim.Bytes;
                // The callback runs after the entry has been removed, so calling Forget on its key
                // from inside the callback finds nothing.
                victim.OnEvict?.Invoke();
            }
        }
    }
}
