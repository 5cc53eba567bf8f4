/*
 * Lists every asset a scenario names as rows that hold the kind, the name, the Resources path, and
 * the JSON key and place it came from. Empty names are skipped. Rows come scene first, then for
 * each section its standee and BGM, followed by its lines in order.
 */
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>脚本が名指しする素材（背景・BGM・立ち絵・CG・効果音・ループ・ボイス）の一覧。</summary>
    public static class ScenarioAssetRefs
    {
        public sealed class Row
        {
            public ScenarioAssetKind Kind;
            /// <summary>脚本に書かれた名前。</summary>
            public string Id;
            /// <summary>Resources 内の path（拡張子なし）。</summary>
            public string ResourcePath;
            /// <summary>書かれていた JSON のキー。</summary>
            public string Key;
            /// <summary>節の id。場面全体の素材では null。</summary>
            public string SectionId;
            /// <summary>節の中の行。節の素材では -1。</summary>
            public int LineIndex = -1;
            public bool SceneLevel => SectionId == null;
            public bool LineLevel => LineIndex >= 0;
        }

        public static IEnumerable<Row> Enumerate(ScenarioData data)
        {
            var rows = new List<Row>();
            // Adds a row only for a non-empty name; ResourcePath is root plus name, e.g. a bg of
            // "park" gives Art.BgRoot + "park".
            void Add(ScenarioAssetKind kind, string root, string id, string key, string section = null, int line = -1)
            {
                if (!string.IsNullOrEmpty(id))
                    rows.Add(new Row { Kind = kind, Id = id, ResourcePath = root + id, Key = key, SectionId = section, LineIndex = line });
            }
            Add(ScenarioAssetKind.Bg, Art.BgRoot, data.bg, "bg");
            Add(ScenarioAssetKind.Bgm, Art.BgmRoot, data.bgm, "bgm");
            foreach (var s in data.sections)
            {
                // A null section, or one without a line list, adds nothing, not even its own
                // standee or BGM.
                if (s?.lines == null) continue;
                Add(ScenarioAssetKind.Standee, Art.StandeeRoot, s.standee, "standee", s.id);
                // A section BGM of "" adds no row, even though the section treats it as silence.
                Add(ScenarioAssetKind.Bgm, Art.BgmRoot, s.bgm, "bgm", s.id);
                for (int i = 0; i < s.lines.Count; i++)
                {
                    var l = s.lines[i];
                    // Null lines are skipped, but the index still counts them, so LineIndex
                    // matches the position in the JSON list.
                    if (l == null) continue;
                    Add(ScenarioAssetKind.Bg, Art.BgRoot, l.bg, "bg", s.id, i);
                    Add(ScenarioAssetKind.Standee, Art.StandeeRoot, l.standee, "standee", s.id, i);
                    Add(ScenarioAssetKind.Cg, Art.CgRoot, l.cg, "cg", s.id, i);
                    Add(ScenarioAssetKind.Se, Art.SfxRoot, l.se, "se", s.id, i);
                    Add(ScenarioAssetKind.Loop, Art.LoopRoot, l.loop, "loop", s.id, i);
                    Add(ScenarioAssetKind.Voice, Art.VoiceRoot, l.voice, "voice", s.id, i);
                }
            }
            return rows;
        }
    }
}
