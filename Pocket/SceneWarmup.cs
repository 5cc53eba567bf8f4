/*
 * Preloads the images the start screen and the scene after it will show, by turning product and
 * scenario data into image paths and passing each to the matching Art warm call. WarmAsync yields
 * the hub paths from AdvProduct, then the scene that AdvProduct names. WarmSceneAsync narrows a
 * loaded scenario to its scene fields and first section before CollectArt gathers paths from it.
 * WarmOne sends each path to the standee, CG or general warm routine according to its form.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>
    /// 開始シーンで使う画像を <see cref="Art.WarmAsync"/> などで先に読み込んでおくヘルパー。
    /// 立ち絵は <see cref="ProductContent"/> のキャストから引く。
    /// </summary>
    public static class SceneWarmup
    {
        /// <summary>開始シーンが見せる背景と立ち絵の列。</summary>
        public static IEnumerable<string> HubPaths()
        {
            return AdvProduct.HubArtPaths();
        }

        /// <summary>
        /// 開始シーン用の画像(背景と立ち絵)を温め、続けて開始シーンの直後に読む場面の先頭節を温める。
        /// </summary>
        public static IEnumerator WarmAsync()
        {
            foreach (var path in HubPaths()) yield return WarmOne(path);

            // 開始シーンの直後に読む場面の先頭節を温めておく。
            yield return WarmSceneAsync(AdvProduct.WarmSceneId());
        }

        private static IEnumerator WarmOne(string path)
        {
            if (string.IsNullOrEmpty(path)) yield break;
            string key;
            // Standee recognition is tried before the CgRoot prefix test.
            if (Art.TryStandeeKey(path, out key))
            {
                yield return Art.WarmStandeePath(key);
                yield break;
            }
            if (path.StartsWith(Art.CgRoot))
                yield return Art.WarmCgAsync(path.Substring(Art.CgRoot.Length));
            else
                yield return Art.WarmAsync(path);
        }

        /// <summary>
        /// 脚本の先頭節(背景・その節の人)の画像だけを温めておく。
        /// id が空か脚本が読めない時は何もしない。
        /// </summary>
        public static IEnumerator WarmSceneAsync(string id)
        {
            if (string.IsNullOrEmpty(id)) yield break;
            var data = Scenario.LoadData(id);
            if (data == null) yield break;

            // Only the cast, the background and the first section are carried over, so CollectArt
            // gathers just what the opening needs.
            var first = new ScenarioData
            {
                player = data.player,
                opp = data.opp,
                bg = data.bg,
            };
            if (data.sections != null && data.sections.Count > 0) first.sections.Add(data.sections[0]);

            foreach (var path in CollectArt(first))
                yield return WarmOne(path);
        }

        /// <summary>
        /// 場面の背景・二人の立ち絵・節ごとの立ち絵と背景・CG(CG を題名に置き換える設定でない時)
        /// の読み込み先を、重複なしで集める。シーン全体に付いた素材は含めない。
        /// </summary>
        internal static List<string> CollectArt(ScenarioData data)
        {
            var paths = new List<string>();
            var seen = new HashSet<string>();

            // seen drops repeats, while paths keeps the order in which paths were first seen.
            void Add(string path)
            {
                if (string.IsNullOrEmpty(path) || !seen.Add(path)) return;
                paths.Add(path);
            }

            void AddStandee(string path)
            {
                string chara, state;
                if (string.IsNullOrEmpty(path) || !Art.TryParseStandee(path, out chara, out state))
                    return;
                // 鍵にそろえた表記で渡す。
                Add(Art.StandeeKey(path));
            }

            // The scene background is added here because rows marked SceneLevel are skipped below.
            if (!string.IsNullOrEmpty(data.bg)) Add(Art.BgRoot + data.bg);

            // 対戦する二人の立ち絵。
            AddStandee(CastPath(data.player));
            AddStandee(CastPath(data.opp));

            foreach (var row in ScenarioAssetRefs.Enumerate(data))
            {
                if (row.SceneLevel) continue;
                if (row.Kind == ScenarioAssetKind.Standee) AddStandee(row.Id);
                else if (row.Kind == ScenarioAssetKind.Bg) Add(row.ResourcePath);
                else if (row.Kind == ScenarioAssetKind.Cg && QuareTor.UI.GameSettings.CgDisplay != QuareTor.UI.CgDisplayMode.Off)
                    Add(row.ResourcePath);
            }

            return paths;
        }

        private static string CastPath(string key)
        {
            // Returns null when no product is registered or the key has no cast entry, and
            // AddStandee then skips it.
            var cat = AdvProduct.IsRegistered ? AdvProduct.Content : null;
            if (cat == null) return null;
            var found = cat.FindCast(key);
            return found != null ? found.standee : null;
        }
    }
}
