using QuareTor.Data;
using UnityEngine;
namespace QuareTor.UI
{
    /// <summary>
    /// A speaker as the dialogue screen shows it: name, portrait (or its frames) and placement.
    /// A struct, bound in place by ref once its art is loaded.
    /// </summary>
    public struct DialogueCast
    {
        public string name;
        public Sprite portrait;
        public PortraitFacing facing;
        public Sprite[] frames;
        public float offsetX, offsetY, scale;
        /// <summary>Standee resource, "chara/state"; empty when the cast has none.</summary>
        public string standeePath;

        public DialogueCast(string name, Sprite portrait, PortraitFacing facing, Sprite[] frames,
            float offsetX, float offsetY, float scale, string standeePath)
        {
            this.name = name;
            this.portrait = portrait;
            this.facing = facing;
            this.frames = frames;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
            this.scale = scale;
            this.standeePath = standeePath;
        }
    }
}
