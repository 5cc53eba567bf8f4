// Stand-in for TextMesh Pro, written from the game's callers: TMP_Text keeps its values and measures and lays out
// text by a plain metric (see TextMetrics); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font != null ? font.name : "" };
        // A dynamic atlas takes every character.
        public bool TryAddCharacters(string characters, bool includeFontFeatures = false) => true;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public Vector3 topRight;
        public float ascender, descender;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tag = new Regex(@"</?[A-Za-z#][^<>]*>");
        string m_Text = "", m_InfoFor;
        TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text { get => m_Text; set => m_Text = value; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); m_TextInfo = new TMP_TextInfo(); m_InfoFor = null; }

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
        /// <summary>
        /// Line height is a fixed 1.2 times the font size in this stub, whereas TMP takes it from
        /// the font asset's face metrics.
        /// </summary>
        float LineHeight => fontSize * 1.2f;
        // lineSpacing adds hundredths of an em between lines, as in TMP.
        float LineGap => lineSpacing * 0.01f * fontSize;

        // The characters shown: rich-text tags removed when richText is on (<br> is a line break).
        internal string Parsed(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Any tag-shaped run is dropped here, whereas TMP removes only the tags it recognizes
            // and shows any others as text.
            return richText ? s_Tag.Replace(s.Replace("<br>", "\n"), "") : s;
        }

        // Lines of s broken at '\n' and, when wrapping, before a character that would pass maxWidth.
        List<(int start, int end, float width)> Lines(string s, float maxWidth, bool wrap)
        {
            var lines = new List<(int, int, float)>();
            int start = 0;
            float w = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n') { lines.Add((start, i, w)); start = i + 1; w = 0f; continue; }
                float cw = TextMetrics.CharWidth(c, fontSize);
                if (wrap && w > 0f && w + cw > maxWidth + 0.001f && !char.IsWhiteSpace(c)) { lines.Add((start, i, w)); start = i; w = 0f; }
                w += cw;
            }
            lines.Add((start, s.Length, w));
            return lines;
        }

        Vector2 Measure(string text, float width)
        {
            var m = margin;
            var lines = Lines(Parsed(text), width - m.x - m.z, Wraps);
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.width);
            return new Vector2(w + m.x + m.z, lines.Count * LineHeight + (lines.Count - 1) * LineGap + m.y + m.w);
        }

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        public TMP_TextInfo textInfo
        {
            get { if (m_InfoFor != m_Text) ForceMeshUpdate(); return m_TextInfo; }
        }

        // Lays the characters out in the rect (local space, as TMP: x from rect.xMin, y down from rect.yMax) by the
        // alignment, margins and wrapping.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored, so the layout runs even on an inactive object; TMP skips
            // inactive objects unless ignoreActiveState is set.
            m_InfoFor = m_Text;
            string s = Parsed(m_Text);
            Rect r = rectTransform.rect;
            var m = margin;
            float left = r.xMin + m.x, right = r.xMax - m.z, top = r.yMax - m.y, bottom = r.yMin + m.w;
            var lines = Lines(s, right - left, Wraps);
            float total = lines.Count * LineHeight + (lines.Count - 1) * LineGap;
            int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
            float y = v == 512 ? (top + bottom + total) * 0.5f : v == 1024 ? bottom + total : top;
            var info = new TMP_TextInfo { characterCount = s.Length, characterInfo = new TMP_CharacterInfo[s.Length] };
            for (int n = 0; n < lines.Count; n++)
            {
                var (start, end, width) = lines[n];
                float x = h == 2 ? (left + right - width) * 0.5f : h == 4 ? right - width : left;
                int stop = end < s.Length && s[end] == '\n' ? end + 1 : end;
                for (int i = start; i < stop; i++)
                {
                    float cw = s[i] == '\n' ? 0f : TextMetrics.CharWidth(s[i], fontSize);
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = s[i], topRight = new Vector3(x + cw, y), ascender = y, descender = y - LineHeight,
                    };
                    x += cw;
                }
                y -= LineHeight + LineGap;
            }
            m_TextInfo = info;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    // The stand-in's text metric: a full-width character (CJK, kana, hangul, full-width forms) is as wide as the font
    // size, any other half; a surrogate pair counts once, as full width.
    internal static class TextMetrics
    {
        internal static float CharWidth(char c, float size)
        {
            if (char.IsLowSurrogate(c)) return 0f;
            bool full = char.IsHighSurrogate(c) || (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF)
                || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F)
                || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);
            return full ? size : size * 0.5f;
        }
    }
}
