/*
 * Resolves art and audio paths under fixed root folders and loads event CG, standees, backgrounds,
 * map and UI images. Event CG can be a still, a frame sequence or a video clip, a standee a still
 * or a frame sequence; sequences sit in two SequenceCache instances and are reordered by an
 * optional _seq text asset. The Warm coroutines load ahead so the TryGet and BindCached methods
 * can answer from cache without a synchronous load. ProtectPaths and PathProtection turn logical
 * paths into keys that ImageCacheBudget holds while they are in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.Video;

namespace Pocket
{
    /// <summary>
    /// ADV の素材置き場。名前の意味はひとつに絞る（UI の流儀）:
    /// Cg はイベント絵、Standee は立ち絵、Bg は背景、Map はマップ上の絵、Ui は UI 部品。
    /// </summary>
    public static class Art
    {
        public const string CgRoot = "Art/Cg/";
        public const string StandeeRoot = "Art/Standee/";
        public const string BgRoot = "Art/Bg/";
        public const string MapRoot = "Art/Map/";
        public const string UiRoot = "Art/Ui/";
        public const string BgmRoot = "Audio/Bgm/";

        /// <summary>ループ素材の置き場。</summary>
        public const string LoopRoot = "Audio/Loop/";

        public const string SfxRoot = "Audio/Sfx/";
        public const string VoiceRoot = "Audio/Voice/";

        /// <summary>Resources の Art/Standee/&lt;chara&gt;/&lt;state&gt; を論理 path として表すキーの接頭辞。</summary>
        public const string StandeeKeyPrefix = "standee:";

        /// <summary>連番素材の既定速度（設計書 §4）。</summary>
        public const float DefaultSequenceFps = 8f;

        internal const int WarmBatch = 8;
        /// <summary>
        /// CG sequences are keyed by their path under CgRoot, standee sequences by chara/state.
        /// </summary>
        static readonly SequenceCache _cgMotions = new SequenceCache("cgmotion:");
        static readonly SequenceCache _standees = new SequenceCache(StandeeKeyPrefix);

        public static string StandeeKey(string standee) => StandeeKeyPrefix + standee;

        /// <summary>
        /// Strips the prefix, so standee:a/b yields a/b; any other path, or null, returns false
        /// with a null result.
        /// </summary>
        public static bool TryStandeeKey(string path, out string standee)
        {
            if (path != null && path.StartsWith(StandeeKeyPrefix, StringComparison.Ordinal))
            {
                standee = path.Substring(StandeeKeyPrefix.Length);
                return true;
            }
            standee = null;
            return false;
        }

        /// <summary>
        /// Cg, Standee, Bg, Map and Ui load synchronously through the sprite loader's cache on
        /// first use.
        /// </summary>
        public static Sprite Cg(string path) => SpriteLoader.LoadCached(CgRoot + path);

        /// <summary>静止画 CG を遅延で引く関数を返す。</summary>
        public static Func<Sprite> CgAt(string path) => () => Cg(path);

        /// <summary>
        /// Tries the motion first and warms the still only when no motion was found, so a CG with
        /// frames or a clip does not also load its still.
        /// </summary>
        public static IEnumerator WarmCgAsync(string path)
        {
            yield return WarmCgMotionAsync(path);
            if (TryGetCgMotion(path, out var motion) && motion != null)
                yield break;
            yield return WarmAsync(CgRoot + path);
        }

        public static bool TryGetCgMotion(string path, out DialogueCgMotion motion) =>
            _cgMotions.TryGet(path, out motion);

        /// <summary>
        /// Returns null for an empty path and for a catalogued pure still, without touching the
        /// cache. Other results come from the motion cache, which tries frames first and a video
        /// clip second.
        /// </summary>
        public static DialogueCgMotion CgMotion(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var folder = CgRoot + path;
            var name = CgName(path);
            ArtResourceCatalog.Kind kind;
            if (ArtResourceCatalog.TryGet(folder, out kind) && kind == ArtResourceCatalog.Kind.Still)
                return null;

            return _cgMotions.GetOrLoad(path, () =>
            {
                // 連番（設計書 §2 CG）: 枚数＋_seq＋fps のエンジン再生へ合流させる。
                var drawn = (!ArtResourceCatalog.TryGet(folder, out ArtResourceCatalog.Kind artKind) || (artKind & ArtResourceCatalog.Kind.Frames) != 0) ? SequenceCache.DrawnFrames(folder, name + "_") : null;
                if (drawn != null) return CgFrames(path, folder, name, drawn);
                // 連番がなければ動画素材を引く。
                var clip = Resources.Load<VideoClip>(folder);
                return clip == null ? null : new DialogueCgMotion { clip = clip };
            });
        }

        public static Func<DialogueCgMotion> CgMotionAt(string path) => () => CgMotion(path);

        public static IEnumerator WarmCgMotionAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) yield break;
            var folder = CgRoot + path;
            var name = CgName(path);
            // A catalogued pure still has nothing to warm, matching the null CgMotion returns for
            // it.
            if (ArtResourceCatalog.TryGet(folder, out var kind) && kind == ArtResourceCatalog.Kind.Still)
                yield break;
            bool hasCatalog = ArtResourceCatalog.TryGet(folder, out kind);
            // A catalogued entry without the Frames flag is passed on as skipFrames so the
            // cache can skip the frame search.
            var skipFrames = hasCatalog && (kind & ArtResourceCatalog.Kind.Frames) == 0;

            // The two delegates build the same frame or clip motion as CgMotion, but the clip is
            // loaded asynchronously.
            yield return _cgMotions.WarmAsync(path, folder, name,
                drawn => CgFrames(path, folder, name, drawn),
                store => LoadClipAsync(folder, store),
                skipFrames);
        }

        static DialogueCgMotion CgFrames(string path, string folder, string name, Sprite[] drawn)
        {
            float fps;
            return new DialogueCgMotion
            {
                frames = ExpandSequence(folder + "/" + name + "_seq", path, drawn, out fps),
                fps = fps,
            };
        }


        static IEnumerator LoadClipAsync(string folder, Action<DialogueCgMotion> store)
        {
            ResourceRequest req = Resources.LoadAsync<VideoClip>(folder);
            yield return req;
            // Stores a null motion when the asset is missing or is not a video clip.
            store(req.asset as VideoClip == null ? null : new DialogueCgMotion { clip = (VideoClip)req.asset });
        }

        static string CgName(string path)
        {
            // Takes the text after the last slash: a/b/c gives c, and a path without a slash is
            // returned whole.
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        public static Sprite Standee(string chara, string state) =>
            SpriteLoader.LoadCached(StandeeRoot + chara + "/" + state);

        /// <summary>立ち絵連番キャッシュの件数（容量回帰検査の観測点）。</summary>
        internal static int StandeeFrameCacheCount => _standees.Count;
        /// <summary>立ち絵連番の同期ロード回数（回帰検査の観測点）。</summary>
        internal static int StandeeSyncLoads => _standees.SyncLoads;
        internal static void ResetPerfCounters() => _standees.ResetCounters();

        /// <summary>
        /// Splits at the first slash, so a/b/c gives chara a and state b/c; no slash, or one at
        /// either end, fails with both outputs null.
        /// </summary>
        public static bool TryParseStandee(string path, out string chara, out string state)
        {
            chara = state = null;
            if (string.IsNullOrEmpty(path)) return false;
            int slash = path.IndexOf('/');
            if (slash <= 0 || slash >= path.Length - 1) return false;
            chara = path.Substring(0, slash);
            state = path.Substring(slash + 1);
            return true;
        }

        /// <summary>立ち絵の連番 Sprite 配列を、ロード済みなら返す。</summary>
        public static bool TryGetStandeeFrames(string chara, string state, out Sprite[] frames)
        {
            // Returns the cache's found flag as is, so it can be true while frames is null;
            // callers check the array too.
            bool found = _standees.TryGet(chara + "/" + state, out var motion);
            frames = motion?.frames;
            return found;
        }

        public static bool TryGetStandee(string chara, string state, out Sprite sprite)
        {
            return SpriteLoader.TryGetCached(StandeeRoot + chara + "/" + state, out sprite);
        }

        /// <summary>
        /// Resources の Art/Standee/&lt;chara&gt;/&lt;state&gt; を、読み込みキャッシュにある分だけ
        /// 連番 Sprite[]、なければ静的 Sprite で引く（同期ロードはしない）。
        /// </summary>
        public static void BindCachedStandee(string path, out Sprite sprite, out Sprite[] frames)
        {
            // Outputs start null so an unparseable path yields nothing; a cached non-empty
            // sequence wins with its first frame as the sprite, otherwise only the cached still is
            // tried.
            sprite = null;
            frames = null;
            if (!TryParseStandee(path, out string chara, out string state)) return;
            if (TryGetStandeeFrames(chara, state, out frames) && frames != null && frames.Length > 0)
                sprite = frames[0];
            else
            {
                frames = null;
                TryGetStandee(chara, state, out sprite);
            }
        }

        /// <summary>
        /// <see cref="BindCachedStandee"/> で足りなかった場合にだけ、連番、なければ静的立ち絵を
        /// 同期ロードする。
        /// </summary>
        public static void BindStandeeOrLoad(string path, out Sprite sprite, out Sprite[] frames)
        {
            BindCachedStandee(path, out sprite, out frames);
            // Anything found in cache ends here, so loading happens only on a miss.
            if (sprite != null || (frames != null && frames.Length > 0))
                return;
            if (!TryParseStandee(path, out string chara, out string state)) return;
            // The sequence is tried before the still; a missing or empty sequence falls back to a
            // synchronous still load.
            frames = StandeeFrames(chara, state);
            if (frames != null && frames.Length > 0) sprite = frames[0];
            else { frames = null; sprite = Standee(chara, state); }
        }

        /// <summary>
        /// Timeline ブロック到達で Standee / 連番を解決する前段。鍵区間中に
        /// Resources か PNG デコードを済ませ、鍵区間では同期ロードさせない。
        /// </summary>
        public static IEnumerator WarmStandeePath(string path)
        {
            if (!TryParseStandee(path, out string chara, out string state))
                yield break;
            yield return WarmStandeeAsync(chara, state);
            // 連番がない立ち絵は静的 Resources を温めて、解決時ロードを残さない。
            if (!TryGetStandeeFrames(chara, state, out var frames) || frames == null || frames.Length == 0)
                yield return WarmAsync(StandeeRoot + chara + "/" + state);
        }

        /// <summary>
        /// 立ち絵の連番（<see cref="CgFrames"/> と同じ形）。連番がなければ null。
        /// </summary>
        public static Sprite[] StandeeFrames(string chara, string state)
        {
            // Keyed by chara/state; the factory gives null when no drawn frames exist, and only
            // the frames array of the cached motion is returned.
            return _standees.GetOrLoad(chara + "/" + state, () =>
            {
                // 連番（設計書 §4）: 枚数＋_seq で再生順を展開する。
                var drawn = SequenceCache.DrawnFrames(
                    StandeeRoot + chara + "/" + state, null);
                return drawn == null ? null
                    : new DialogueCgMotion { frames = ExpandStandeeSequence(chara, state, drawn) };
            })?.frames;
        }

        static Sprite[] ExpandStandeeSequence(string chara, string state, Sprite[] drawn)
        {
            // 立ち絵の連番は既定の fps 固定。_seq の fps= は警告して無視する。
            var frames = ExpandSequence(StandeeRoot + chara + "/" + state + "/" + state + "_seq",
                chara + "/" + state, drawn, out var fps);
            // The parsed fps only decides the warning; the expanded order is returned either way.
            if (!Mathf.Approximately(fps, Art.DefaultSequenceFps))
            {
                Debug.LogWarning("[素材] 立ち絵の連番は " + Art.DefaultSequenceFps + "fps 固定" +
                                 "(fps= は CG の連番だけに効く): " + chara + "/" + state);
            }
            return frames;
        }

        /// <summary>
        /// 描いた枚数を _seq（TextAsset）の再生順へ展開する。_seq がなければ 1 枚 1 コマ。
        /// </summary>
        internal static Sprite[] ExpandSequence(string seqResourcePath, string label, Sprite[] drawn, out float fps)
        {
            // Without drawn frames or a _seq asset, the drawn array is returned as is at the
            // default fps.
            fps = DefaultSequenceFps;
            if (drawn == null || drawn.Length == 0) return drawn;
            var seq = Resources.Load<TextAsset>(seqResourcePath);
            if (seq == null) return drawn;
            return ParseSequence(seq.text, label, drawn, out fps);
        }

        /// <summary>
        /// _seq の書式: カンマか改行で区切った枚番号（"3x2" で 2 コマ続ける）、"fps=" で速度、
        /// "#" 以降は注釈。読めない枚番号があれば 1 枚 1 コマへ落とす。
        /// </summary>
        internal static Sprite[] ParseSequence(string text, string label, Sprite[] drawn, out float fps)
        {
            fps = DefaultSequenceFps;
            if (drawn == null || drawn.Length == 0 || text == null) return drawn;
            var order = new List<Sprite>(64);
            // With drawn d0, d1, d2 and text 0x2,2 then 1 # blink then fps=12, the result is d0,
            // d0, d2, d1 at 12 fps. Commas, CR and LF all split, and blank or comment-only tokens
            // are skipped.
            foreach (var raw in text.Split(',', '\n', '\r'))
            {
                var token = raw;
                int hash = token.IndexOf('#');
                if (hash >= 0) token = token.Substring(0, hash);
                token = token.Trim();
                if (token.Length == 0) continue;
                if (token.StartsWith("fps=", StringComparison.OrdinalIgnoreCase))
                {
                    // fps must parse with invariant culture and lie above 0 and at most 60;
                    // otherwise it warns, resets to the default, and parsing goes on.
                    if (!float.TryParse(token.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out fps)
                        || fps <= 0f || fps > 60f)
                    {
                        Debug.LogWarning(string.Format("[素材] 連番の fps が読めない: {0} の \"{1}\"。{2}fps へ落とす",
                            label, raw.Trim(), DefaultSequenceFps));
                        fps = DefaultSequenceFps;
                    }
                    continue;
                }
                int repeat = 1;
                // Lowercase x is searched first; X is looked for only when no lowercase x exists.
                int x = token.IndexOf('x');
                if (x < 0) x = token.IndexOf('X');
                if (x >= 0)
                {
                    // A missing or non-numeric count after x sets repeat to -1, so the token fails
                    // the check below.
                    if (!int.TryParse(token.Substring(x + 1), out repeat)) repeat = -1;
                    token = token.Substring(0, x);
                }
                // One bad token drops the whole order and returns drawn as is, while an fps parsed
                // before it stays in the out value. The index must be within drawn and repeat at
                // least 1, so 0x0 fails.
                if (!int.TryParse(token, out int index) || index < 0 || index >= drawn.Length || repeat < 1)
                {
                    Debug.LogWarning("[素材] 連番の再生順が読めない: " + label + " の \"" + raw.Trim() + "\"。1 枚 1 コマへ落とす");
                    return drawn;
                }
                for (int i = 0; i < repeat; i++)
                    order.Add(drawn[index]);
            }
            // A text with only fps lines or comments gives an empty order and falls back to drawn.
            return order.Count == 0 ? drawn : order.ToArray();
        }

        public static IEnumerator WarmStandeeAsync(string chara, string state)
        {
            // Warms under the same chara/state key as StandeeFrames and expands through the same
            // standee order, passing state where the CG warm passes the last path segment.
            yield return _standees.WarmAsync(chara + "/" + state, StandeeRoot + chara + "/" + state, state, drawn =>
                new DialogueCgMotion { frames = ExpandStandeeSequence(chara, state, drawn) });
        }

        /// <summary>
        /// A standee: path protects its sequence key and the s| key of its still under StandeeRoot.
        /// Any other path protects its own s| key, plus the motion key of the part after CgRoot
        /// when it starts with that root. Empty entries are skipped; disposing the result ends the
        /// protection.
        /// </summary>
        internal static IDisposable ProtectPaths(IEnumerable<string> paths)
        {
            var keys = new List<string>();
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                // 論理 path は両系統を保護する。呼び出し側が専用キー書式を知る必要はない。
                if (TryStandeeKey(path, out var standee))
                {
                    keys.Add(_standees.BudgetKey(standee));
                    keys.Add("s|" + StandeeRoot + standee);
                    continue;
                }
                keys.Add("s|" + path);
                if (path.StartsWith(CgRoot))
                    keys.Add(_cgMotions.BudgetKey(path.Substring(CgRoot.Length)));
            }
            return ImageCacheBudget.Protect(keys);
        }

        /// <summary>
        /// <see cref="ProtectPaths"/> と同じ保護を、path の集合を差し替えながら持ち続ける版。
        /// 論理 path からキーへの対応は一度だけ作って使い回す。
        /// </summary>
        internal sealed class PathProtection : IDisposable
        {
            /// <summary>
            /// Keys are built once per path and kept until Dispose, so later Update calls with the
            /// same paths reuse them.
            /// </summary>
            readonly Dictionary<string, string[]> _mapped = new Dictionary<string, string[]>();
            readonly HashSet<string> _keys = new HashSet<string>();
            readonly ImageCacheBudget.Protection _lease = new ImageCacheBudget.Protection(Array.Empty<string>());

            internal void Update(IEnumerable<string> paths)
            {
                // Each Update replaces the protected set with exactly the keys of the given paths,
                // so keys of paths left out leave the lease.
                _keys.Clear();
                foreach (var path in paths)
                {
                    if (string.IsNullOrEmpty(path)) continue;
                    if (!_mapped.TryGetValue(path, out var keys))
                    {
                        keys = TryStandeeKey(path, out var standee)
                            ? new[] { _standees.BudgetKey(standee), "s|" + StandeeRoot + standee }
                            : path.StartsWith(CgRoot, StringComparison.Ordinal)
                                ? new[] { "s|" + path, _cgMotions.BudgetKey(path.Substring(CgRoot.Length)) }
                                : new[] { "s|" + path };
                        _mapped.Add(path, keys);
                    }
                    foreach (var key in keys)
                        _keys.Add(key);
                }
                _lease.Update(_keys);
            }

            public void Dispose()
            {
                // Releasing the lease ends protection for every key; the path-to-key cache is
                // cleared as well.
                _lease.Dispose();
                _keys.Clear();
                _mapped.Clear();
            }
        }

        /// <summary>
        /// 立ち絵の連番キャッシュから 1 件を失効させる（連番素材を入れ替えた EditMode の
        /// 検査で使う）。
        /// </summary>
        internal static void ForgetStandeeForTests(string chara, string state) =>
            _standees.Forget(chara + "/" + state);

        public static Sprite Bg(string name) => SpriteLoader.LoadCached(BgRoot + name);

        /// <summary>
        /// 背景を同期 Load せずに引く。温め済みならキャッシュから返し、なければ false。
        /// </summary>
        public static bool TryGetBg(string name, out Sprite sprite)
        {
            // No load happens here; a name never warmed or loaded returns false.
            return SpriteLoader.TryGetCached(BgRoot + name, out sprite);
        }

        public static System.Collections.IEnumerator WarmBgAsync(string name) =>
            WarmAsync(BgRoot + name);

        public static Sprite Map(string name) => SpriteLoader.LoadCached(MapRoot + name);

        public static Sprite Ui(string name) => SpriteLoader.LoadCached(UiRoot + name);

        /// <summary>Resources の画像を非同期で温める。</summary>
        public static System.Collections.IEnumerator WarmAsync(string resourcePath) =>
            SpriteLoader.WarmAsync(resourcePath);
    }
}
