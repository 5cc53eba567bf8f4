using QuareTor.UI;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// 演出する人物。台詞に cast = "id" を書く。
    /// </summary>
    public static class Casts
    {
        /// <summary>
        /// Passed to ResolveCast as the factory for each cast's backing sprite, so every cast gets
        /// a plate tinted with its own color.
        /// </summary>
        static Sprite Plate(Color color)
        {
            return ScriptKit.Solid(color, 6, 14);
        }

        /// <summary>
        /// 鍵から演出者を引く。
        /// </summary>
        public static DialogueCast ById(string key)
        {
            return PocketContent.Current.ResolveCast(key, Plate);
        }
    }
}
