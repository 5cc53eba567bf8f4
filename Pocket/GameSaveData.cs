/*
 * Holds one save slot: its metadata plus optional progress, step state and dialogue position, with
 * a deep copy, a JSON round trip and a wrapper for dialogue-only records. Parse turns the empty
 * default objects that JsonUtility fills in back into null, so callers can test each part for
 * null.
 */
using System;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// スロット 1 件のセーブ。進行段階 (progress) と会話の位置 (dialogue) をまとめて持つ。
    /// </summary>
    [Serializable]
    public sealed class GameSaveData
    {
        public int gameVersion = 1;
        public string productId;
        public string edition;
        public string label;
        public string savedAt;
        public long savedUtcTicks;
        public long playSeconds;
        public GameProgressData progress;
        public GameStateData stepState;
        public AdvSaveData dialogue;

        public GameSaveData Copy()
        {
            // MemberwiseClone shares the strings, which cannot change, so only the three reference
            // parts below need their own copies.
            var copy = (GameSaveData)MemberwiseClone();
            // Each part is replaced by its own Copy, so editing the copy leaves this save
            // untouched; a null part stays null.
            copy.progress = progress?.Copy();
            copy.stepState = stepState?.Copy();
            copy.dialogue = dialogue?.Copy();
            return copy;
        }

        // JsonUtility writes fields in declaration order, so the same save gives the same text.
        public string ToJson() => JsonUtility.ToJson(this);

        public static GameSaveData Parse(string json)
        {
            var data = JsonUtility.FromJson<GameSaveData>(json);
            if (data == null) return null;
            // JsonUtility は null の部分も既定値のオブジェクトとして書く。中身の無い部分は
            // null に戻す (場面の無い会話、流れの無い進行、json の無い状態は保存され得ない)。
            if (string.IsNullOrEmpty(data.dialogue?.sceneId)) data.dialogue = null;
            if (string.IsNullOrEmpty(data.progress?.flowId)) data.progress = null;
            if (string.IsNullOrEmpty(data.stepState?.json)) data.stepState = null;
            return data;
        }

        /// <summary>会話だけの旧形式の記録を包む。進行段階は持たない。</summary>
        public static GameSaveData FromDialogue(AdvSaveData d) => d == null ? null : new GameSaveData
        {
            productId = d.productId,
            edition = d.edition,
            label = d.label,
            savedAt = d.savedAt,
            savedUtcTicks = d.savedUtcTicks,
            playSeconds = d.playSeconds,
            dialogue = d.Copy(),
        };
    }
}
