/*
 * Maps a filter id to three overlay colors. Only the "warm" id is known; every other id, including
 * null, fails IsId and gives transparent colors.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 背景フィルタ。シナリオの ScreenFilter タグの id ごとに、全面の色・周辺減光・中央の光の色を持つ。
    /// </summary>
    public static class BackdropFilter
    {
        /// <summary>夕暮れ色の暖色フィルタ。</summary>
        public const string Warm = "warm";

        public static bool IsId(string id)
        {
            return id == Warm;
        }

        /// <summary>全面に重ねる色。未知の id は透明。</summary>
        public static Color Wash(string id)
        {
            // Unknown ids return Color.clear, whose alpha is zero, so drawing them has no visible
            // effect.
            return id == Warm ? new Color(1f, 0.62f, 0.32f, 0.12f) : Color.clear;
        }

        /// <summary>周辺減光の色。</summary>
        public static Color Vignette(string id)
        {
            return id == Warm ? new Color(0.25f, 0.1f, 0.02f, 0.45f) : Color.clear;
        }

        /// <summary>中央の光の色。</summary>
        public static Color Glow(string id)
        {
            return id == Warm ? new Color(1f, 0.78f, 0.45f, 0.18f) : Color.clear;
        }
    }
}
