/*
 * Carries the standee and BGM from section to section: FromScene seeds it from the scene's
 * opponent art and BGM, and Apply gives each section's state.
 */
using QuareTor.Data;
using QuareTor.Dialogue;
using QuareTor.Rendering;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Pocket
{
    /// <summary>
    /// 立ち絵・BGM が節を渡っても続く——ADV の演出として持つ状態。
    /// </summary>
    internal struct AdvSectionState
    {
        /// <summary>節が ID で指す立ち絵。</summary>
        public string StandeeId;
        public string Bgm;
        public Sprite Standee;
        public Sprite[] StandeeFrames;

        public static AdvSectionState FromScene(AdvScene scene) =>
            new AdvSectionState
            {
                Standee = scene.opp.portrait,
                StandeeFrames = scene.opp.frames,
                Bgm = scene.bgm,
            };

        /// <summary>節の頭で節ごとの指定を上書きし、なければ前の状態を保つ。</summary>
        public AdvSectionState Apply(AdvSection section)
        {
            var r = this;
            if (!string.IsNullOrEmpty(section.standeeId))
            {
                // An id replaces only the id; the earlier sprite and frames stay.
                r.StandeeId = section.standeeId;
            }
            else if (section.standee != null || section.standeeFrames != null)
            {
                r.StandeeId = null;
                r.StandeeFrames = section.standeeFrames;
                // With frames only, the first frame becomes the sprite; an empty array leaves it
                // null.
                r.Standee = section.standee != null ? section.standee
                    : (r.StandeeFrames != null && r.StandeeFrames.Length > 0) ? r.StandeeFrames[0]
                    : null;
            }
            // Only null keeps the earlier BGM; an empty string replaces it.
            if (section.bgm != null) r.Bgm = section.bgm;
            return r;
        }
    }
}
