/*
 * One scenario line as JsonUtility fields, which Scenario maps onto a DialogueLine; Copy
 * duplicates the choice list and each choice, so edits to a copy stay separate.
 */
using System;
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>脚本の一行。who は Scenario.SpeakerKeys のいずれか。</summary>
    [Serializable]
    public sealed class ScenarioLine
    {
        public string id;
        /// <summary>
        /// When the scene is built, any value other than "me" or "opp" is read as narration.
        /// </summary>
        public string who;
        public string text;
        public List<ScenarioChoice> choices;
        /// <summary>この行からの背景（Art/Bg/ の名前）。</summary>
        public string bg;
        /// <summary>この行からの立ち絵 "chara/state"。</summary>
        public string standee;
        /// <summary>CG（Art/Cg/ の path）。</summary>
        public string cg;
        public bool blankCg;
        public bool clearCg;
        public string filter;
        public bool clearFilter;
        /// <summary>効果音（Audio/Sfx/）とボイス（Audio/Voice/）の名前。</summary>
        public string se;
        public string voice;
        /// <summary>ループ音（Audio/Loop/）。loopCh は 0 か 1、loopStop で止める。</summary>
        public string loop;
        public int loopCh;
        public bool loopStop;
        // 立ち絵の登場。enter が無ければ他は書けない。
        public string enter;
        public string enterFrom;
        public string enterWho;
        public float enterDelay;
        public float enterSec;

        /// <summary>選択肢まで複製する。</summary>
        public ScenarioLine Copy()
        {
            // MemberwiseClone covers the strings and numbers; only the choice list is a shared
            // reference, so it gets its own copy.
            var copy = (ScenarioLine)MemberwiseClone();
            copy.choices = choices?.ConvertAll(c => c?.Copy());
            return copy;
        }
    }
}
