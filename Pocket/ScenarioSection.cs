/*
 * One scenario section as JsonUtility fields, which Scenario maps onto an AdvSection; Copy
 * duplicates the line list and each line.
 */
using System;
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>脚本の節。行を読み終えると next へ流れる（空なら終わり）。</summary>
    [Serializable]
    public sealed class ScenarioSection
    {
        public string id;
        public string next;
        /// <summary>次の節へ移る前に置く秒数。</summary>
        public float wait;
        /// <summary>背景フィルタ（BackdropFilter の id）。節の最初の行に掛かる。</summary>
        public string filter;
        public bool fadeOnChoice;
        /// <summary>節の立ち絵 "chara/state"。空なら前の節のまま。</summary>
        public string standee;
        /// <summary>節の BGM。無ければ前のまま、"" は無音。</summary>
        public string bgm;
        /// <summary>
        /// Copy keeps a null list null, and ScenarioAssetRefs skips a section whose list is null.
        /// </summary>
        public List<ScenarioLine> lines;

        internal ScenarioSection Copy()
        {
            var copy = (ScenarioSection)MemberwiseClone();
            copy.lines = lines?.ConvertAll(l => l?.Copy());
            return copy;
        }
    }
}
