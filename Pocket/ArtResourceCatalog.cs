/*
 * Answers whether a resource path exists as a still, a frame folder or a video from a generated
 * JSON catalog, read once from Resources into a dictionary on the first TryGet and dropped again
 * by Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// Resources/ 素材の同期存在検査を、生成済みカタログへ置き換える（設計書 §5）。
    /// Load・デコード・Sprite 生成はしない。Resources 全体の列挙にも依存しない。
    /// </summary>
    public static class ArtResourceCatalog
    {
        public const string ResourcePath = "PocketGenerated/ArtCatalog";

        /// <summary>
        /// Flags combine, so a path with both a PNG and a frame folder is Still | Frames; callers
        /// test with &amp; or compare with == for a single kind.
        /// </summary>
        [Flags]
        public enum Kind
        {
            None   = 0,
            Still  = 1 << 0,   // <path>.png
            Frames = 1 << 1,   // <path>/*.png
            Video  = 1 << 2,   // <path>.<mp4|webm>
        }

        [Serializable]
        public sealed class Entry
        {
            public string path;
            // kind は複合フラグ（Still | Frames | Video）。
            public Kind kind;
        }

        [Serializable]
        public sealed class Data
        {
            public int version = 1;
            public Entry[] entries;
        }

        static Dictionary<string, Kind> _entries;

        public static bool TryGet(string path, out Kind kind)
        {
            // A missing asset, a version other than 1, or null entries leave an empty dictionary,
            // and every lookup then fails until Reset; a repeated path keeps the last kind.
            if (_entries == null)
            {
                _entries = new Dictionary<string, Kind>(StringComparer.Ordinal);
                var asset = Resources.Load<TextAsset>(ResourcePath);
                if (asset != null)
                {
                    var data = JsonUtility.FromJson<Data>(asset.text);
                    if (data != null && data.version == 1 && data.entries != null)
                        foreach (var e in data.entries)
                            if (!string.IsNullOrEmpty(e.path)) _entries[e.path] = e.kind;
                }
            }
            return _entries.TryGetValue(path, out kind);
        }

        /// <summary>
        /// 生成済みカタログを次の検査で読み直させる。
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset()
        {
            // Runs at SubsystemRegistration, before the first scene loads, so each play session
            // reads the catalog again even when static fields survive between sessions.
            _entries = null;
        }
    }
}
