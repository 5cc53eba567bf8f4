/*
 * Layout constants and theme colours for the dialogue control pills, which other UI code reads to
 * place the pills and anything below them.
 */
using UnityEngine;

namespace QuareTor.UI
{
    public static class DialogueChrome
    {
        public const float PillTopY = 22f;
        public const float PillHeight = 46f;
        public const float PillRightX = 1256f;

        internal const float PillGap = 10f;
        internal const int PillFontSize = 20;

        public const float BadgeRowStep = 56f;

        internal static Color PillBg { get { return UiTheme.ButtonBg; } }
        internal static Color PillBgOn { get { return UiTheme.PillSelected; } }

        public static float ControlPillsBottom
        {
            // For example, 22 + 46 + 8 gives 76, which is the pill bottom plus an 8 unit margin.
            get { return PillTopY + PillHeight + 8f; }
        }
    }
}
