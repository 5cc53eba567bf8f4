/*
 * Exposes the active UiThemeProfile through static colour properties that read the profile on
 * every access. After Configure replaces it, later reads return the new palette, while colours
 * read earlier keep their old copies.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 設定中の配色。作品登録時に Configure で差し替える。
    /// </summary>
    public static class UiTheme
    {
        /// <summary>
        /// A default profile is in place, so colours can be read before any Configure call.
        /// </summary>
        static UiThemeProfile _profile = new UiThemeProfile();

        public static void Configure(UiThemeProfile profile)
        {
            _profile = profile;
        }

        public static float FontScale => _profile.FontScale;
        public static Color Gold => _profile.Gold;
        public static Color GoldRim => _profile.GoldRim;
        public static Color TextNormal => _profile.TextNormal;
        public static Color ButtonBg => _profile.ButtonBg;
        public static Color ButtonFocusRim => _profile.ButtonFocusRim;
        public static Color ButtonHoverGlow => _profile.ButtonHoverGlow;
        public static Color NightTop => _profile.NightTop;
        public static Color NightBottom => _profile.NightBottom;
        public static Color WindowFill => _profile.WindowFill;
        public static Color DialogueBody => _profile.DialogueBody;
        public static Color Good => _profile.Good;
        public static Color Danger => _profile.Danger;
        public static Color DialogueReadBody => _profile.DialogueReadBody;
        public static Color DialogueCursor => _profile.DialogueCursor;
        public static Color DialogueCgCursor => _profile.DialogueCgCursor;
        public static Color NamePlate => _profile.NamePlate;
        public static Color PillSelected => _profile.PillSelected;
        public static Color ListenerTint => _profile.ListenerTint;
        public static Color BacklogFill => _profile.BacklogFill;
        public static Color BacklogEdge => _profile.BacklogEdge;

        /// <summary>金色を指定の不透明度で。</summary>
        public static Color GoldAt(float alpha)
        {
            // Color is a struct, so setting the alpha changes only this copy: GoldAt(0.22f) keeps
            // Gold's RGB and leaves the profile untouched.
            Color c = _profile.Gold;
            c.a = alpha;
            return c;
        }
    }
}
