/*
 * Loads Resources sprites by path, either synchronously or warmed asynchronously, and keeps them
 * in a dictionary tied to the shared image cache budget. A cache hit touches the sprite's budget
 * key so it counts as recently used. On eviction, the budget's callback removes the path from the
 * dictionary, so the next request loads the sprite again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// Resources の絵をパスで読み、覚えておく。読んだ絵は ImageCacheBudget に "s|"+パスで登録し、
    /// 追い出されたら忘れる。ない絵も null として覚える。
    /// </summary>
    public static class SpriteLoader
    {
        /// <summary>
        /// Keys are resource paths; a null value records that the load found nothing.
        /// </summary>
        static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        public static Sprite LoadCached(string resourcePath)
        {
            if (TryGetCached(resourcePath, out Sprite sprite)) return sprite;
            return Store(resourcePath, Resources.Load<Sprite>(resourcePath));
        }

        /// <summary>読み込み済みなら true（ない絵と分かっているときは sprite が null）。読みはしない。</summary>
        public static bool TryGetCached(string resourcePath, out Sprite sprite)
        {
            if (!_cache.TryGetValue(resourcePath, out sprite)) return false;
            ImageCacheBudget.Touch(BudgetKey(resourcePath));
            return true;
        }

        /// <summary>非同期で読んでおく。</summary>
        public static IEnumerator WarmAsync(string resourcePath)
        {
            // A path that is already cached starts no request.
            if (_cache.ContainsKey(resourcePath)) yield break;
            ResourceRequest request = Resources.LoadAsync<Sprite>(resourcePath);
            yield return request;
            // Checks again after the wait, because a LoadCached call made in the meantime may
            // already have stored the path; keeping that entry means the key is not registered
            // twice.
            if (!_cache.ContainsKey(resourcePath)) Store(resourcePath, request.asset as Sprite);
        }

        static string BudgetKey(string resourcePath) => "s|" + resourcePath;

        static Sprite Store(string resourcePath, Sprite sprite)
        {
            // The result is stored even when it is null, so a missing path is not loaded again.
            // Only non-null sprites are registered with the budget, so entries for missing sprites
            // are never evicted.
            _cache[resourcePath] = sprite;
            // Loaded assets are not destroyed on eviction; dropping the reference lets the unload sweep free them.
            if (sprite != null)
                ImageCacheBudget.Register(BudgetKey(resourcePath), ImageCacheBudget.SizeOf(new[] { sprite }),
                    () => _cache.Remove(resourcePath), new[] { sprite });
            return sprite;
        }
    }
}
