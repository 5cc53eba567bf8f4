/*
 * Holds the dialogue screen layout as immutable values in 1280×720 coordinates, plus a static
 * holder for the profile in use. The constructor first checks each parameter on its own: finite,
 * correct sign, and font sizes from 1 to 100. It then checks combinations against the screen
 * bounds and throws before any instance is returned, so every profile that exists has passed all
 * checks. DialogueLayout.Current starts as an all-default profile, and Configure swaps in a whole
 * new one, rejecting null.
 */
using System;

namespace QuareTor.UI
{
    /// <summary>
    /// 1280×720 の座標で表した会話画面の配置と文字サイズ。
    /// </summary>
    public sealed class DialogueLayoutProfile
    {
        /// <summary>
        /// All float properties are in 1280×720 screen space. They have only getters, so values are
        /// fixed once the constructor finishes.
        /// </summary>
        public float WindowX { get; }
        public float WindowWidth { get; }
        public float WindowTop { get; }
        public float WindowBottomMargin { get; }
        public float WindowRadius { get; }
        public float WindowPadding { get; }
        public float NameInset { get; }
        public float NamePadding { get; }
        public float NameY { get; }
        public float NameHeight { get; }
        public float BodyY { get; }
        public float BodyHeight { get; }
        public float LineSpacing { get; }
        public float BottomPadding { get; }
        public float TopHintGap { get; }
        public float BottomHintY { get; }
        public float PortraitWidth { get; }
        public float PortraitHeight { get; }
        public float PlayerX { get; }
        public float PlayerY { get; }
        public float OpponentX { get; }
        public float OpponentY { get; }
        public float PlayerScale { get; }
        public float OpponentScale { get; }
        public float ChoiceWidth { get; }
        public float ChoiceHeight { get; }
        public float ChoiceGap { get; }
        public int BodyFontSize { get; }
        public int NameFontSize { get; }
        public int ChoiceFontSize { get; }
        public float ReducedCgScale { get; }

        /// <summary>
        /// The defaults pass every check: 40 + 1200 = 1240 fits within 1280, and text width 1200 −
        /// 2×32 = 1136 exceeds 36. Name width 1200 − 2×24 − 2×30 = 1092 is positive, and the
        /// heights 92 + 30 + 96 + 14 = 232 and 20 + 30 + 96 + 14 = 160 stay within 720.
        /// </summary>
        public DialogueLayoutProfile(
            float windowX = 40f, float windowWidth = 1200f,
            float windowTop = 92f, float windowBottomMargin = 20f,
            float windowRadius = 16f, float windowPadding = 32f,
            float nameInset = 24f, float namePadding = 30f,
            float nameY = -20f, float nameHeight = 46f,
            float bodyY = 30f, float bodyHeight = 96f, float lineSpacing = 44f,
            float bottomPadding = 14f, float topHintGap = 20f, float bottomHintY = -46f,
            float portraitWidth = 560f, float portraitHeight = 710f,
            float playerX = 293f, float playerY = 573.5f,
            float opponentX = 1035f, float opponentY = 566f,
            float playerScale = 1.155f, float opponentScale = 1.0f,
            float choiceWidth = 420f, float choiceHeight = 48f, float choiceGap = 28f,
            int bodyFontSize = 24, int nameFontSize = 26, int choiceFontSize = 20,
            float reducedCgScale = 0.8f)
        {
            // NaN fails every comparison, so it is tested explicitly before the range test. The
            // scale must lie in (0, 1], so 1 is kept while 0 or 1.2 throws.
            if (float.IsNaN(reducedCgScale) || float.IsInfinity(reducedCgScale)
                || reducedCgScale <= 0f || reducedCgScale > 1f)
                throw new ArgumentOutOfRangeException("reducedCgScale");
            ReducedCgScale = reducedCgScale;
            // From here the checks follow one pattern. Positions and margins must be zero or more,
            // sizes and spacings must be strictly positive, and offsets such as nameY, bottomHintY
            // and the portrait coordinates need only be finite.
            if (float.IsNaN(windowX) || float.IsInfinity(windowX) || windowX < 0f)
                throw new ArgumentOutOfRangeException("windowX");
            WindowX = windowX;
            if (float.IsNaN(windowWidth) || float.IsInfinity(windowWidth)
                || windowWidth <= 0f)
                throw new ArgumentOutOfRangeException("windowWidth");
            WindowWidth = windowWidth;
            if (float.IsNaN(windowTop) || float.IsInfinity(windowTop) || windowTop < 0f)
                throw new ArgumentOutOfRangeException("windowTop");
            WindowTop = windowTop;
            if (float.IsNaN(windowBottomMargin) || float.IsInfinity(windowBottomMargin)
                || windowBottomMargin < 0f)
                throw new ArgumentOutOfRangeException("windowBottomMargin");
            WindowBottomMargin = windowBottomMargin;
            if (float.IsNaN(windowRadius) || float.IsInfinity(windowRadius)
                || windowRadius < 0f)
                throw new ArgumentOutOfRangeException("windowRadius");
            WindowRadius = windowRadius;
            if (float.IsNaN(windowPadding) || float.IsInfinity(windowPadding)
                || windowPadding < 0f)
                throw new ArgumentOutOfRangeException("windowPadding");
            WindowPadding = windowPadding;
            if (float.IsNaN(nameInset) || float.IsInfinity(nameInset) || nameInset < 0f)
                throw new ArgumentOutOfRangeException("nameInset");
            NameInset = nameInset;
            if (float.IsNaN(namePadding) || float.IsInfinity(namePadding)
                || namePadding < 0f)
                throw new ArgumentOutOfRangeException("namePadding");
            NamePadding = namePadding;
            // nameY may be negative, so its default of -20 is accepted; only NaN and infinity are
            // rejected.
            if (float.IsNaN(nameY) || float.IsInfinity(nameY))
                throw new ArgumentOutOfRangeException("nameY");
            NameY = nameY;
            if (float.IsNaN(nameHeight) || float.IsInfinity(nameHeight) || nameHeight <= 0f)
                throw new ArgumentOutOfRangeException("nameHeight");
            NameHeight = nameHeight;
            if (float.IsNaN(bodyY) || float.IsInfinity(bodyY) || bodyY < 0f)
                throw new ArgumentOutOfRangeException("bodyY");
            BodyY = bodyY;
            if (float.IsNaN(bodyHeight) || float.IsInfinity(bodyHeight) || bodyHeight <= 0f)
                throw new ArgumentOutOfRangeException("bodyHeight");
            BodyHeight = bodyHeight;
            if (float.IsNaN(lineSpacing) || float.IsInfinity(lineSpacing)
                || lineSpacing <= 0f)
                throw new ArgumentOutOfRangeException("lineSpacing");
            LineSpacing = lineSpacing;
            if (float.IsNaN(bottomPadding) || float.IsInfinity(bottomPadding)
                || bottomPadding < 0f)
                throw new ArgumentOutOfRangeException("bottomPadding");
            BottomPadding = bottomPadding;
            if (float.IsNaN(topHintGap) || float.IsInfinity(topHintGap) || topHintGap < 0f)
                throw new ArgumentOutOfRangeException("topHintGap");
            TopHintGap = topHintGap;
            if (float.IsNaN(bottomHintY) || float.IsInfinity(bottomHintY))
                throw new ArgumentOutOfRangeException("bottomHintY");
            BottomHintY = bottomHintY;
            if (float.IsNaN(portraitWidth) || float.IsInfinity(portraitWidth)
                || portraitWidth <= 0f)
                throw new ArgumentOutOfRangeException("portraitWidth");
            PortraitWidth = portraitWidth;
            if (float.IsNaN(portraitHeight) || float.IsInfinity(portraitHeight)
                || portraitHeight <= 0f)
                throw new ArgumentOutOfRangeException("portraitHeight");
            PortraitHeight = portraitHeight;
            if (float.IsNaN(playerX) || float.IsInfinity(playerX))
                throw new ArgumentOutOfRangeException("playerX");
            PlayerX = playerX;
            if (float.IsNaN(playerY) || float.IsInfinity(playerY))
                throw new ArgumentOutOfRangeException("playerY");
            PlayerY = playerY;
            if (float.IsNaN(opponentX) || float.IsInfinity(opponentX))
                throw new ArgumentOutOfRangeException("opponentX");
            OpponentX = opponentX;
            if (float.IsNaN(opponentY) || float.IsInfinity(opponentY))
                throw new ArgumentOutOfRangeException("opponentY");
            OpponentY = opponentY;
            // Scales must be strictly positive, so zero throws even though it is finite.
            if (float.IsNaN(playerScale) || float.IsInfinity(playerScale) || playerScale <= 0f)
                throw new ArgumentOutOfRangeException("playerScale");
            PlayerScale = playerScale;
            if (float.IsNaN(opponentScale) || float.IsInfinity(opponentScale)
                || opponentScale <= 0f)
                throw new ArgumentOutOfRangeException("opponentScale");
            OpponentScale = opponentScale;
            if (float.IsNaN(choiceWidth) || float.IsInfinity(choiceWidth)
                || choiceWidth <= 0f)
                throw new ArgumentOutOfRangeException("choiceWidth");
            ChoiceWidth = choiceWidth;
            if (float.IsNaN(choiceHeight) || float.IsInfinity(choiceHeight)
                || choiceHeight <= 0f)
                throw new ArgumentOutOfRangeException("choiceHeight");
            ChoiceHeight = choiceHeight;
            if (float.IsNaN(choiceGap) || float.IsInfinity(choiceGap) || choiceGap < 0f)
                throw new ArgumentOutOfRangeException("choiceGap");
            ChoiceGap = choiceGap;
            // Font sizes are integers, so no NaN check is needed, and only 1 to 100 inclusive
            // passes.
            if (bodyFontSize <= 0 || bodyFontSize > 100)
                throw new ArgumentOutOfRangeException("bodyFontSize");
            BodyFontSize = bodyFontSize;
            if (nameFontSize <= 0 || nameFontSize > 100)
                throw new ArgumentOutOfRangeException("nameFontSize");
            NameFontSize = nameFontSize;
            if (choiceFontSize <= 0 || choiceFontSize > 100)
                throw new ArgumentOutOfRangeException("choiceFontSize");
            ChoiceFontSize = choiceFontSize;
            // These combined checks run after every single value has passed, so the sums involve
            // only finite numbers. The window's right edge must fit the screen, and the text width
            // left after both paddings must exceed 36. For example, width 100 with padding 32
            // leaves exactly 36 and throws.
            if (windowX + windowWidth > 1280f || windowWidth - windowPadding * 2f <= 36f)
                throw new ArgumentException("会話窓と本文幅を画面内に収めてください。");
            // The width left for the name after both insets and both paddings must be positive.
            // For example, width 200 with inset 50 and padding 50 leaves 0 and throws.
            if (windowWidth - nameInset * 2f - namePadding * 2f <= 0f)
                throw new ArgumentException("名前欄の余白を減らし、文字を表示できる幅を確保してください。");
            // The body stack bodyY + bodyHeight + bottomPadding is tested twice, once added to
            // windowTop and once to windowBottomMargin. Either sum above 720 throws.
            if (windowTop + bodyY + bodyHeight + bottomPadding > 720f
                || windowBottomMargin + bodyY + bodyHeight + bottomPadding > 720f)
                throw new ArgumentException("会話窓の高さを画面内に収めてください。");
            // Only the choice size is bounded here; choiceGap and the number of choices are not
            // checked against the screen.
            if (choiceWidth > 1280f || choiceHeight > 720f)
                throw new ArgumentException("選択肢を画面内に収めてください。");
        }
    }

    public static class DialogueLayout
    {
        /// <summary>
        /// Initialised with all defaults, so Current holds a validated profile before any Configure
        /// call.
        /// </summary>
        public static DialogueLayoutProfile Current { get; private set; } =
            new DialogueLayoutProfile();

        /// <summary>
        /// A null profile throws without changing Current. Otherwise the whole profile is replaced
        /// in one assignment.
        /// </summary>
        public static void Configure(DialogueLayoutProfile profile)
        {
            Current = profile
                ?? throw new ArgumentNullException(nameof(profile));
        }
    }
}
