/*
 * Serializable save records that store a scene position plus the ordered pick and next history
 * needed to replay it, together with a version upgrade step. Both Copy methods clone deeply enough
 * that the copy's events can be changed without touching the original. Upgrade changes the record
 * in place: it treats an unset version as 1, raises version 1 to the current version, and returns
 * null for versions newer than CurrentVersion.
 */
using System;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>進み方だけを持つ記録の一件</summary>
    [Serializable]
    public sealed class AdvSaveEvent
    {
        /// <summary>"pick" は選択肢。"next" は、最後まで読んだ節の次へ</summary>
        public string type;
        /// <summary>遷移先の節</summary>
        public string id;
        /// <summary>
        /// For a pick, the index of the chosen option within the line's choices.
        /// </summary>
        public int n;
        /// <summary>この事実が起きた時点の、読んでいる行</summary>
        public int at;
        public string lineId;
        public string choiceId;
        public string sectionId;
        /// <summary>
        /// Paired with lineId to tell apart repeated lines that share the same ID.
        /// </summary>
        public int occurrence;

        /// <summary>
        /// A memberwise clone is a full copy here, since every field is a string or an int.
        /// </summary>
        public AdvSaveEvent Copy() => (AdvSaveEvent)MemberwiseClone();
    }

    /// <summary>
    /// シーン名と行 index を保存する記録
    /// </summary>
    [Serializable]
    public sealed class AdvSaveData
    {
        public const int CurrentVersion = 2;

        /// <summary>どのシーンの記録か</summary>
        public string sceneId;
        /// <summary>保存された作品の識別子</summary>
        public string productId;
        /// <summary>保存された版の識別子</summary>
        public string edition;
        /// <summary>作成時の脚本の版</summary>
        public int scriptRevision;
        /// <summary>保存した開始節</summary>
        public string entryId;
        /// <summary>保存時点の現在行の安定 ID</summary>
        public string lineId;
        /// <summary>同じ ID の節内での 0 始まり出現番号</summary>
        public int occurrence;
        /// <summary>保存時点の行 index</summary>
        public int index;
        /// <summary>人向けの保存位置ラベル</summary>
        public string label;
        public long savedUtcTicks;
        public string savedAt;
        /// <summary>読んで過ごした秒数</summary>
        public long playSeconds;
        /// <summary>Version 2 以降の履歴</summary>
        public int version = CurrentVersion;

        /// <summary>開始セクションからの pick / next（順序もこれ）</summary>
        public List<AdvSaveEvent> events = new List<AdvSaveEvent>();

        /// <summary>
        /// The new events list holds copies of each event. A null list stays null, and null entries
        /// stay null.
        /// </summary>
        public AdvSaveData Copy()
        {
            AdvSaveData copy = (AdvSaveData)MemberwiseClone();
            copy.events = events?.ConvertAll(ev => ev?.Copy());
            return copy;
        }
    }

    /// <summary>保存の移行はここに集める</summary>
    public static class AdvSaveMigration
    {
        public static AdvSaveData Upgrade(AdvSaveData data)
        {
            if (data == null) return null;
            // Example: version 0 becomes 1 here and is then raised to 2 below; the same object is
            // returned.
            if (data.version <= 0) data.version = 1;
            if (data.version > AdvSaveData.CurrentVersion) return null;
            if (data.version == 1) data.version = AdvSaveData.CurrentVersion;
            return data;
        }
    }
}
