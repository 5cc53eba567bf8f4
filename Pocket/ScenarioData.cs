using System;
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>
    /// 一場面の脚本（Resources の Scenario/&lt;id&gt;.json）。JsonUtility が公開フィールドを埋める。
    /// 最初の節が入口。
    /// </summary>
    [Serializable]
    public sealed class ScenarioData
    {
        public string id;
        public string title;
        /// <summary>0 より大きいと行・選択肢の id が必須になり、セーブは id で照合される。</summary>
        public int revision;
        /// <summary>人物 ID。空なら既定の人物。</summary>
        public string player;
        public string opp;
        /// <summary>場面の背景（Art/Bg/ の名前）。</summary>
        public string bg;
        /// <summary>場面の BGM（Audio/Bgm/ の名前）。</summary>
        public string bgm;
        public bool bottomWindow;
        public bool noEndPrompt;
        public List<ScenarioSection> sections = new List<ScenarioSection>();

        /// <summary>節・行・選択肢まで複製する。複製を編集しても元は変わらない。</summary>
        public ScenarioData Copy()
        {
            var copy = (ScenarioData)MemberwiseClone();
            copy.sections = sections?.ConvertAll(s => s?.Copy());
            return copy;
        }
    }
}
