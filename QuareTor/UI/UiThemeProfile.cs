/*
 * Holds one fixed palette and font scale: the constructor checks the scale and sets each
 * getter-only colour from its argument or a built-in default, and nothing changes them afterwards.
 */
using System;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 作品ごとの配色と文字の倍率。UiTheme.Configure に渡す。
    /// </summary>
    public sealed class UiThemeProfile
    {
        /// <summary>Ui.Fs が設計上の文字サイズに掛ける倍率。</summary>
        public float FontScale { get; }
        public Color Gold { get; }
        public Color GoldRim { get; }
        public Color TextNormal { get; }
        public Color ButtonBg { get; }
        public Color ButtonFocusRim { get; }
        public Color ButtonHoverGlow { get; }
        public Color NightTop { get; }
        public Color NightBottom { get; }
        public Color WindowFill { get; }
        public Color DialogueBody { get; }
        public Color Good { get; }
        public Color Danger { get; }
        public Color DialogueReadBody { get; }
        public Color DialogueCursor { get; }
        public Color DialogueCgCursor { get; }
        public Color NamePlate { get; }
        public Color PillSelected { get; }
        public Color ListenerTint { get; }
        public Color BacklogFill { get; }
        public Color BacklogEdge { get; }

        /// <summary>
        /// Every argument is optional; an omitted colour takes the default below. panelFill, accent,
        /// textMuted, glowWarm and warning complete a product's palette, but nothing reads them.
        /// </summary>
        public UiThemeProfile(float fontScale = 1f,
            Color? gold = null, Color? goldRim = null, Color? panelFill = null, Color? textNormal = null,
            Color? buttonBg = null, Color? buttonFocusRim = null, Color? buttonHoverGlow = null,
            Color? nightTop = null, Color? nightBottom = null, Color? windowFill = null,
            Color? dialogueBody = null, Color? accent = null, Color? good = null, Color? danger = null,
            Color? dialogueReadBody = null, Color? dialogueCursor = null, Color? dialogueCgCursor = null,
            Color? textMuted = null, Color? glowWarm = null, Color? warning = null, Color? namePlate = null,
            Color? pillSelected = null, Color? listenerTint = null, Color? backlogFill = null,
            Color? backlogEdge = null)
        {
            // Comparisons with NaN are all false, so NaN would pass both range tests without its
            // own check; the accepted range is above 0 up to 4.
            if (float.IsNaN(fontScale) || fontScale <= 0f || fontScale > 4f)
                throw new ArgumentOutOfRangeException(nameof(fontScale));
            FontScale = fontScale;
            // Only null takes the default; any supplied colour, even a fully transparent one, is
            // kept. Three-component defaults have alpha 1.
            Gold = gold ?? new Color(0.86f, 0.66f, 0.28f);
            // The default rim repeats the default gold RGB at half alpha and does not follow a
            // supplied gold; passing only gold leaves GoldRim and ButtonFocusRim on the default
            // gold.
            GoldRim = goldRim ?? new Color(0.86f, 0.66f, 0.28f, 0.5f);
            TextNormal = textNormal ?? new Color(0.95f, 0.95f, 0.95f);
            ButtonBg = buttonBg ?? new Color(0.18f, 0.16f, 0.2f, 0.92f);
            ButtonFocusRim = buttonFocusRim ?? new Color(0.86f, 0.66f, 0.28f, 0.85f);
            ButtonHoverGlow = buttonHoverGlow ?? new Color(1f, 1f, 1f, 0.2f);
            // The default night pair runs from the darker NightTop to the lighter NightBottom.
            NightTop = nightTop ?? new Color(0.055f, 0.05f, 0.065f);
            NightBottom = nightBottom ?? new Color(0.12f, 0.11f, 0.14f);
            WindowFill = windowFill ?? new Color(0.102f, 0.102f, 0.102f, 0.85f);
            // Color.white gives dialogue text full white; DialogueReadBody defaults to a dimmer
            // 0.85 grey.
            DialogueBody = dialogueBody ?? Color.white;
            Good = good ?? new Color(0.7f, 0.9f, 0.7f);
            Danger = danger ?? new Color(0.9f, 0.7f, 0.7f);
            DialogueReadBody = dialogueReadBody ?? new Color(0.85f, 0.85f, 0.85f);
            DialogueCursor = dialogueCursor ?? new Color(0.94f, 0.93f, 0.9f);
            DialogueCgCursor = dialogueCgCursor ?? new Color(0.78f, 0.8f, 0.88f);
            NamePlate = namePlate ?? new Color(0.15f, 0.14f, 0.17f);
            PillSelected = pillSelected ?? new Color(0.3f, 0.22f, 0.18f, 0.85f);
            ListenerTint = listenerTint ?? new Color(0.46f, 0.46f, 0.55f);
            // Backlog defaults are near-opaque (0.985 and 0.98 alpha), unlike WindowFill at 0.85.
            BacklogFill = backlogFill ?? new Color(0.095f, 0.085f, 0.115f, 0.985f);
            BacklogEdge = backlogEdge ?? new Color(0.1f, 0.092f, 0.11f, 0.98f);
        }
    }
}
