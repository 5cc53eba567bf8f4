/*
 * Loads sound effect and voice clips from Resources by id and caches each result under its full
 * path, including misses. Clip and Voice load synchronously on first use. The Warm coroutines fill
 * the same cache asynchronously, one clip per yield, so later lookups skip loading.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 行ごとの効果音（Resources の Audio/Sfx/）とボイス（Audio/Voice/）を ID で読み、覚えておく。
    /// ない ID は null。
    /// </summary>
    public static class LineSeLibrary
    {
        const string SeRoot = "Audio/Sfx/";
        const string VoiceRoot = "Audio/Voice/";
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        public static AudioClip Clip(string id) => Get(SeRoot, id);
        public static AudioClip Voice(string id) => Get(VoiceRoot, id);

        /// <summary>効果音を非同期で読んでおく。</summary>
        public static IEnumerator WarmAsync(IEnumerable<string> seIds) => Warm(SeRoot, seIds);

        public static IEnumerator WarmVoiceAsync(IEnumerable<string> voiceIds) => Warm(VoiceRoot, voiceIds);

        static AudioClip Get(string root, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string path = root + id;
            // A missing asset is cached as null, so the path is not loaded again.
            if (!_clips.TryGetValue(path, out AudioClip clip)) _clips[path] = clip = Resources.Load<AudioClip>(path);
            return clip;
        }

        static IEnumerator Warm(string root, IEnumerable<string> ids)
        {
            foreach (string id in ids)
            {
                // Ids that are already cached, including ones cached as missing, are skipped, and
                // an empty id is never loaded.
                if (string.IsNullOrEmpty(id) || _clips.ContainsKey(root + id)) continue;
                ResourceRequest request = Resources.LoadAsync<AudioClip>(root + id);
                yield return request;
                // A failed load stores null here, just as the synchronous path does.
                _clips[root + id] = request.asset as AudioClip;
            }
        }
    }
}
