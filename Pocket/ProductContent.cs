/*
 * Validates product registration data once, in the constructor, and turns it into read-only cast
 * and scene tables keyed by ordinal ID. Invalid data throws ArgumentException, so every
 * constructed ProductContent has at least one cast, at least one scene, a registered default cast
 * and a registered intro scene. Lookups treat an empty ID as the default cast, and ResolveCast
 * binds a sprite through the standee, then the fallback standee, then a placeholder. HubArtPaths
 * yields a deduplicated preload list, and the two validators collect every problem into a message
 * list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using QuareTor;
using QuareTor.Data;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>
    /// Raw JsonUtility shape of the registration; none of it is checked until ProductContent's
    /// constructor runs.
    /// </summary>
    [Serializable]
    public sealed class ProductContentData
    {
        public string defaultCastId;
        public string introId;
        public List<CastContentData> casts;
        public List<SceneContentData> scenes;
        // ハブ系画面へ移る前に先読みしておく素材。
        public List<string> hubArtPaths;
    }

    [Serializable]
    public sealed class CastContentData
    {
        public string id;
        public string label;
        public string name;
        public string standee;
        public string fallbackStandee;
        public PortraitFacing facing;
        public bool animated;
        public float offsetX;
        public float offsetY;
        /// <summary>
        /// The field initializers give 1 and gray when the JSON leaves these out; the constructor
        /// rejects a scale of zero or below.
        /// </summary>
        public float scale = 1f;
        public Color fallbackColor = Color.gray;
    }

    [Serializable]
    public sealed class SceneContentData
    {
        public string id;
        public string label;
        /// <summary>
        /// Optional; when empty, Scene uses the scene id as its map id.
        /// </summary>
        public string mapId;
        /// <summary>
        /// Destination scenes form Destinations, and their maps and warm paths are included in
        /// HubArtPaths.
        /// </summary>
        public bool destination;
        // 行き先を選んだ直後に読み終えていたい、そのシーン固有の資源。
        public List<string> warmArtPaths;
    }

    /// <summary>作品固有データを既存機能へ橋渡しする、唯一の読込点。</summary>
    public sealed class ProductContent
    {
        public readonly string DefaultCastId;
        public readonly string IntroId;
        public readonly ReadOnlyCollection<Cast> Casts;
        public readonly ReadOnlyCollection<Scene> Scenes;
        public readonly ReadOnlyCollection<Scene> Destinations;
        readonly ReadOnlyCollection<string> _hubArtPaths;
        /// <summary>
        /// Ordinal comparison, so IDs match case-sensitively and independently of culture.
        /// </summary>
        readonly Dictionary<string, Cast> _casts = new Dictionary<string, Cast>(StringComparer.Ordinal);
        readonly Dictionary<string, Scene> _scenes = new Dictionary<string, Scene>(StringComparer.Ordinal);

        public ProductContent(ProductContentData data)
        {
            // A null data object, a missing list and an empty list are all rejected here.
            if (data?.casts == null || data.casts.Count == 0 ||
                data.scenes == null || data.scenes.Count == 0)
                throw new ArgumentException("作品登録には人物とシーンが必要です。");
            var casts = new List<Cast>();
            foreach (var source in data.casts)
            {
                if (source == null) throw new ArgumentException("空の人物登録があります。");
                // Id allows only ASCII letters, digits, underscore and hyphen.
                Id(source.id);
                Required(source.label, "人物の表示名");
                if (_casts.ContainsKey(source.id)) throw new ArgumentException("人物IDの重複: " + source.id);
                // Enum.IsDefined rejects a facing number that PortraitFacing does not declare. NaN
                // and infinite offsets or scales are rejected too.
                if (!Enum.IsDefined(typeof(PortraitFacing), source.facing) ||
                    !Finite(source.offsetX) || !Finite(source.offsetY) ||
                    !Finite(source.scale) || source.scale <= 0f)
                    throw new ArgumentException("人物の向き・配置が不正: " + source.id);
                // Standee references are optional, but when given they must have exactly two
                // segments.
                StandeePath(source.standee);
                StandeePath(source.fallbackStandee);
                if (!Finite(source.fallbackColor.r) || !Finite(source.fallbackColor.g) ||
                    !Finite(source.fallbackColor.b) || !Finite(source.fallbackColor.a))
                    throw new ArgumentException("人物の代替色が不正: " + source.id);
                // Each cast goes into both the lookup and the ordered list, so Casts keeps the
                // JSON order.
                var cast = new Cast(source); _casts.Add(source.id, cast); casts.Add(cast);
            }
            var scenes = new List<Scene>();
            var destinations = new List<Scene>();
            foreach (var source in data.scenes)
            {
                if (source == null) throw new ArgumentException("空のシーン登録があります。");
                // The map id may contain slashes, and each segment must pass the ID character
                // check.
                Id(source.id); Required(source.label, "シーンの表示名"); Path(source.mapId);
                if (_scenes.ContainsKey(source.id)) throw new ArgumentException("シーンIDの重複: " + source.id);
                CheckPaths(source.warmArtPaths);
                var scene = new Scene(source); _scenes.Add(source.id, scene); scenes.Add(scene);
                if (scene.destination) destinations.Add(scene);
            }
            // Checked only after every cast and scene is registered, since the defaults may appear
            // anywhere in the lists.
            if (string.IsNullOrEmpty(data.defaultCastId) || !_casts.ContainsKey(data.defaultCastId))
                throw new ArgumentException("既定の人物IDが登録されていません。");
            if (string.IsNullOrEmpty(data.introId) || !_scenes.ContainsKey(data.introId))
                throw new ArgumentException("開始シーンIDが登録されていません。");
            CheckPaths(data.hubArtPaths);
            DefaultCastId = data.defaultCastId;
            IntroId = data.introId;
            Casts = casts.AsReadOnly(); Scenes = scenes.AsReadOnly(); Destinations = destinations.AsReadOnly();
            // Copied into a new list, so later changes to the data object do not reach this
            // content.
            _hubArtPaths = new List<string>(data.hubArtPaths ?? new List<string>()).AsReadOnly();
        }

        /// <summary>ビルド同梱の内部JSONを読む。重複ID等はコンストラクタで落ちる。</summary>
        public static ProductContent Parse(string json) =>
            new ProductContent(JsonUtility.FromJson<ProductContentData>(json));

        /// <summary>
        /// An empty id counts as known, because FindCast and ResolveCast replace it with the
        /// default cast.
        /// </summary>
        public bool HasCast(string id) => string.IsNullOrEmpty(id) || _casts.ContainsKey(id);
        public Cast FindCast(string id)
        {
            if (string.IsNullOrEmpty(id)) id = DefaultCastId;
            // Returns null only for a non-empty id that is not registered.
            return _casts.TryGetValue(id, out var c) ? c : null;
        }
        /// <summary>
        /// Unlike FindCast, a null id gives null rather than a default.
        /// </summary>
        public Scene FindScene(string id) => id != null && _scenes.TryGetValue(id, out var s) ? s : null;

        // 人物IDを画面側の表示型へ変換する。
        public DialogueCast ResolveCast(string id, Func<Color, Sprite> placeholder)
        {
            if (string.IsNullOrEmpty(id)) id = DefaultCastId;
            // An unknown id is logged and replaced by the default cast, which the constructor
            // guarantees exists.
            if (!_casts.TryGetValue(id, out var cast))
            {
                Debug.LogError("[Casts] 知らない人物キー: " + id);
                cast = _casts[DefaultCastId];
            }
            Sprite sprite = null; Sprite[] frames = null;
            // With no standee the sprite stays null, and no placeholder is requested.
            if (!string.IsNullOrEmpty(cast.standee))
            {
                Art.BindCachedStandee(cast.standee, out sprite, out frames);
                if (sprite == null && !string.IsNullOrEmpty(cast.fallbackStandee))
                    Art.BindCachedStandee(cast.fallbackStandee, out sprite, out _);
                // A null placeholder function leaves the sprite null.
                if (sprite == null) sprite = placeholder?.Invoke(cast.fallbackColor);
            }
            return new DialogueCast(cast.name, sprite, cast.facing,
                cast.animated ? frames : null, cast.offsetX, cast.offsetY, cast.scale,
                cast.standee);
        }

        /// <summary>遷移前に揃えておきたい画像。</summary>
        public IEnumerable<string> HubArtPaths()
        {
            // Each path is yielded once, in this order: hub paths, then for each destination its
            // map and then its warm paths. Two destinations sharing a map yield that map once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in _hubArtPaths)
                if (seen.Add(path)) yield return path;
            foreach (var scene in Destinations)
            {
                // The map path is Art.MapRoot plus mapId, and mapId defaults to the scene id.
                var map = Art.MapRoot + scene.mapId;
                if (seen.Add(map)) yield return map;
                foreach (var path in scene.warmArtPaths)
                    if (seen.Add(path)) yield return path;
            }
        }

        /// <summary>全シーン脚本の契約を検証し、問題を全件返す。</summary>
        public List<string> ValidateScripts(Func<string, ScenarioData> read)
            => ValidateScripts(read, null);

        /// <summary>脚本契約に加え、本文のキーも検証して全件返す。</summary>
        public List<string> ValidateScripts(Func<string, ScenarioData> read,
            Func<string, string> readText)
        {
            var messages = new List<string>();
            foreach (var scene in Scenes)
            {
                var data = read(scene.id);
                // A missing script adds one message, and the checks continue with the next scene.
                if (data == null) messages.Add("脚本がありません: " + scene.id);
                else
                {
                    // Every check for a present script runs, so one scene can contribute several
                    // messages.
                    if (data.id != scene.id) messages.Add("登録IDと脚本IDが不一致: " + scene.id);
                    if (!HasCast(data.player)) messages.Add(scene.id + ": 未登録の人物: " + data.player);
                    if (!HasCast(data.opp)) messages.Add(scene.id + ": 未登録の人物: " + data.opp);
                    foreach (var issue in ScenarioValidator.Validate(data))
                        messages.Add(scene.id + ": " + issue.message);
                    if (readText != null)
                    {
                        // Body text is checked only when a reader is supplied, through the
                        // ValidateScripts overload that takes readText.
                        var json = readText(scene.id);
                        if (json == null) messages.Add("脚本の本文が読めません: " + scene.id);
                        else foreach (var issue in ScenarioKeys.Validate(json))
                            messages.Add(scene.id + ": " + issue.message);
                    }
                }
            }
            return messages;
        }

        /// <summary>登録・立ち絵・脚本から直接参照する素材の静的な存在検査。</summary>
        public List<string> ValidateAssets(Func<string, ScenarioData> read, Func<string, bool> exists)
        {
            var missing = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Empty paths are skipped, and each path is checked at most once, so a file needed in
            // many places is reported once, under the first place that needs it.
            void Need(string where, string kind, string path)
            {
                if (string.IsNullOrEmpty(path) || !seen.Add(path)) return;
                if (!exists(path)) missing.Add(where + " " + kind + "=" + path + " が無い");
            }
            foreach (var path in HubArtPaths())
            {
                // Standee-style preload paths are checked as StandeeRoot plus their key; other
                // paths are checked as given.
                Need("登録簿", "先読み", Art.TryStandeeKey(path, out var key) ? Art.StandeeRoot + key : path);
            }
            foreach (var cast in Casts)
            {
                if (!string.IsNullOrEmpty(cast.standee)) Need("人物 " + cast.id, "standee", Art.StandeeRoot + cast.standee);
                if (!string.IsNullOrEmpty(cast.fallbackStandee)) Need("人物 " + cast.id, "fallbackStandee", Art.StandeeRoot + cast.fallbackStandee);
            }
            foreach (var scene in Scenes)
            {
                var data = read(scene.id);
                // Scenes without a script are skipped here; ValidateScripts is the one that
                // reports them.
                if (data == null) continue;
                foreach (var r in ScenarioAssetRefs.Enumerate(data))
                    Need(r.SceneLevel ? scene.id : r.LineLevel ? $"{scene.id}/{r.SectionId} {r.LineIndex + 1} 行目" : $"{scene.id}/{r.SectionId}",
                         r.Key, r.ResourcePath);
            }
            return missing;
        }

        static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        static void Required(string s, string what)
        {
            // Whitespace-only strings count as empty.
            if (string.IsNullOrWhiteSpace(s)) throw new ArgumentException(what + "が空です。");
        }
        static void Id(string id)
        {
            Required(id, "ID");
            foreach (char c in id)
                if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') &&
                    c != '_' && c != '-')
                    throw new ArgumentException("IDに使えない文字: " + id);
        }
        static void Path(string path)
        {
            // An empty path is accepted, since path fields are optional.
            if (string.IsNullOrEmpty(path)) return;
            // Each segment is checked separately, so an empty segment, as in "a//b" or a trailing
            // slash, fails through Required.
            foreach (var part in path.Split('/')) Id(part);
        }
        static void CheckPaths(List<string> paths)
        {
            if (paths == null) return;
            foreach (var path in paths)
            {
                Required(path, "素材パス");
                // Paths that Art recognises as standee references must be two-part standee keys;
                // everything else is checked as a slash path.
                if (Art.TryStandeeKey(path, out var standeeKey)) StandeePath(standeeKey);
                else Path(path);
            }
        }
        static void StandeePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Path(path);
            // For example, "hero/smile" passes, while "hero" and "hero/smile/big" throw.
            if (path.Split('/').Length != 2)
                throw new ArgumentException("立ち絵は人物/状態で指定してください: " + path);
        }

        /// <summary>
        /// Holds a validated cast's values as readonly fields.
        /// </summary>
        public sealed class Cast
        {
            public readonly string id;
            public readonly string label;
            public readonly string name;
            public readonly string standee;
            public readonly string fallbackStandee;
            public readonly PortraitFacing facing;
            public readonly bool animated;
            public readonly float offsetX;
            public readonly float offsetY;
            public readonly float scale;
            public readonly Color fallbackColor;
            internal Cast(CastContentData d)
            {
                // A missing name becomes an empty string.
                id = d.id; label = d.label; name = d.name ?? "";
                standee = d.standee; fallbackStandee = d.fallbackStandee;
                facing = d.facing; animated = d.animated;
                offsetX = d.offsetX; offsetY = d.offsetY; scale = d.scale;
                fallbackColor = d.fallbackColor;
            }
        }

        public sealed class Scene
        {
            public readonly string id;
            public readonly string label;
            public readonly string mapId;
            public readonly bool destination;
            public readonly Func<AdvScene> make;
            public readonly ReadOnlyCollection<string> warmArtPaths;
            /// <summary>
            /// Warm paths are copied into a new list, and a missing list becomes an empty one.
            /// </summary>
            internal Scene(SceneContentData d)
            {
                id = d.id; label = d.label;
                mapId = string.IsNullOrEmpty(d.mapId) ? id : d.mapId;
                destination = d.destination;
                warmArtPaths = new List<string>(d.warmArtPaths ?? new List<string>()).AsReadOnly();
                // The lambda loads the scenario each time it is called, not when the scene is
                // registered.
                make = () => Scenario.Load(id);
            }
        }

    }
}
