/*
 * A choice's id, label and target section as JsonUtility fields; Copy is shallow because every
 * field is a string.
 */
using System;

namespace Pocket
{
    /// <summary>選択肢。to は跳び先の節。</summary>
    [Serializable]
    public sealed class ScenarioChoice
    {
        public string id;
        public string label;
        public string to;

        internal ScenarioChoice Copy() => (ScenarioChoice)MemberwiseClone();
    }
}
