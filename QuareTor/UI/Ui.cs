/*
 * Builds and updates UGUI elements with TextMesh Pro labels on a 1280×720 layout whose origin is
 * the top-left corner. Shapes, windows and buttons are assembled from NewImage children, using
 * sprites from UiSprites and colors from UiTheme. Every label uses one shared Japanese gothic font
 * asset, created from OS fonts the first time it is needed. The Set helpers write a property only
 * when its value differs. Text width and line wrapping use a per-character estimate rather than
 * the font's real metrics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// UGUI と TextMesh Pro の部品を作る・書き換える道具。
    /// 座標は 1280×720 の左上原点・下向き y。(x, y) は anchoredPosition (x, -y) になる。
    /// </summary>
    public static class Ui
    {
        const float ButtonRadius = 8f;
        const float PillPadX = 20f;
        const int ButtonFontSize = 18;

        /// <summary>
        /// The names are passed together as one list to CreateDynamicFontFromOSFont, at size 36.
        /// </summary>
        static readonly string[] JpGothicFonts = { "Yu Gothic UI", "Meiryo UI", "Hiragino Sans", "Noto Sans CJK JP" };
        static TMP_FontAsset _jpGothic;
        static Material _additive;

        /// <summary>本文・ラベル用の日本語ゴシック。初回に OS のフォントから作る。</summary>
        public static TMP_FontAsset JpGothicFontAsset
        {
            get
            {
                // The asset is created once and shared by every label; WarmText adds its glyphs to
                // this same asset.
                if (_jpGothic == null)
                    _jpGothic = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont(JpGothicFonts, 36));
                return _jpGothic;
            }
        }

        /// <summary>レイアウト 1px あたりの画面ピクセル数。</summary>
        public static float UiScaleFactor => Mathf.Min(Screen.width / 1280f, Screen.height / 720f);

        /// <summary>設計上の文字サイズを配色プロファイルの倍率で実際のピクセルに。</summary>
        public static int Fs(int size) => Mathf.RoundToInt(size * UiTheme.FontScale);

        // --- 配置と書き換え（値が変わったときだけ書く） ---

        public static void PlaceTopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            // A top-left anchor and pivot make anchoredPosition the element's top-left corner,
            // hence the negated y. For example, (100, 50) becomes (100, -50).
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        public static void SetAnchored(RectTransform rt, Vector2 position)
        {
            if (rt.anchoredPosition != position) rt.anchoredPosition = position;
        }

        public static void SetScale(Transform t, Vector3 scale)
        {
            if (t.localScale != scale) t.localScale = scale;
        }

        public static void SetColor(Graphic g, Color c)
        {
            if (g != null && g.color != c) g.color = c;
        }

        public static void SetColorAlpha(Graphic g, float alpha)
        {
            if (g == null) return;
            Color c = g.color;
            // Exact float comparison, so the write is skipped only when the alpha is unchanged.
            if (c.a == alpha) return;
            c.a = alpha;
            g.color = c;
        }

        public static void SetAlpha(CanvasGroup group, float alpha)
        {
            if (group != null && group.alpha != alpha) group.alpha = alpha;
        }

        public static void SetFontSize(TMP_Text text, int size)
        {
            // Compares against the scaled size, so a label already at Fs(size) is left as it is.
            if (text != null && text.fontSize != Fs(size)) text.fontSize = Fs(size);
        }

        public static void SetFontSize(Button b, int size) => SetFontSize(LabelOf(b), size);

        /// <summary>子を消す。keep は残す。</summary>
        public static void ClearChildren(Transform parent, Transform keep = null)
        {
            // Destroy takes effect at the end of the frame, so the destroyed children remain
            // counted until then.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child != keep) UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>加算合成にする（閃光・光跡）。</summary>
        public static void MakeAdditive(Image img)
        {
            // One additive material is shared by every image made additive.
            if (_additive == null) _additive = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            img.material = _additive;
        }

        // --- 面 ---

        /// <summary>四角い面。raycastTarget はクリックを受けるかどうか。</summary>
        public static Image Panel(Transform parent, Color c, float x, float y, float w, float h, bool raycastTarget = false)
        {
            // NewImage always turns raycasts off, so the caller's choice is applied afterwards.
            Image img = NewImage(parent, "Panel", null, c, x, y, w, h);
            img.raycastTarget = raycastTarget;
            return img;
        }

        public static Image Round(Transform parent, Color c, float x, float y, float w, float h, float radius, bool raycastTarget = false)
        {
            Image img = NewImage(parent, "Round", UiSprites.Rounded(radius), c, x, y, w, h);
            img.raycastTarget = raycastTarget;
            return img;
        }

        public static Image RoundOutline(Transform parent, Color c, float x, float y, float w, float h, float radius,
            float thickness, bool raycastTarget = false)
        {
            Image img = NewImage(parent, "Outline", UiSprites.Ring(radius, thickness), c, x, y, w, h);
            img.raycastTarget = raycastTarget;
            return img;
        }

        /// <summary>円。直径 diameter を左上 (x, y) から。</summary>
        public static Image Dot(Transform parent, Color c, float x, float y, float diameter)
        {
            // A radius of half the diameter turns the rounded sprite into a full circle.
            return Round(parent, c, x, y, diameter, diameter, diameter * 0.5f);
        }

        /// <summary>両端が消える帯（罫線・光跡）。</summary>
        public static Image Band(Transform parent, Color c, float x, float y, float w, float h)
        {
            Image img = NewImage(parent, "Band", UiSprites.Band(), c, x, y, w, h);
            // Overrides the Sliced type that NewImage sets for sprites, so the whole sprite
            // stretches across the rect.
            img.type = Image.Type.Simple;
            return img;
        }

        /// <summary>中心 (cx, cy) の円形の光。additive なら加算合成。</summary>
        public static Image Glow(Transform parent, Color c, float cx, float cy, float w, float h, bool additive)
        {
            // Converts the given center into the top-left corner that NewImage expects.
            Image img = NewImage(parent, "Glow", UiSprites.Glow(), c, cx - w * 0.5f, cy - h * 0.5f, w, h);
            img.type = Image.Type.Simple;
            if (additive) MakeAdditive(img);
            return img;
        }

        /// <summary>縦のグラデーション。top なら上端が濃い。</summary>
        public static Image Fade(Transform parent, Color c, float x, float y, float w, float h, bool top)
        {
            Image img = NewImage(parent, top ? "FadeTop" : "FadeBottom", UiSprites.Gradient(top), c, x, y, w, h);
            img.type = Image.Type.Simple;
            return img;
        }

        /// <summary>全面を暗くする幕。block なら背後のクリックを止める。</summary>
        public static Image Curtain(Transform parent, float alpha, bool block)
        {
            // Sized to the full 1280×720 layout, measured from the parent's top-left corner.
            Image img = Panel(parent, new Color(0f, 0f, 0f, alpha), 0f, 0f, 1280f, 720f, block);
            img.name = "Curtain";
            return img;
        }

        /// <summary>絵がないときの夜空色の背景。</summary>
        public static void NightBackdrop(Transform parent)
        {
            Panel(parent, UiTheme.NightBottom, 0f, 0f, 1280f, 720f).name = "NightBackdrop";
            Fade(parent, UiTheme.NightTop, 0f, 0f, 1280f, 720f, true);
        }

        /// <summary>ぼけた影。blur だけ外へ広げ、offsetY だけ下げる。</summary>
        public static Image Shadow(Transform parent, float x, float y, float w, float h, float radius, float alpha,
            float blur, float offsetY)
        {
            // For example, blur 24 and offsetY 6 on a 200×100 window at (10, 20) give a 248×148
            // shadow at (-14, 2).
            return NewImage(parent, "Shadow", UiSprites.Soft(), new Color(0f, 0f, 0f, alpha),
                x - blur, y - blur + offsetY, w + blur * 2f, h + blur * 2f);
        }

        /// <summary>影と金の縁の付いた角丸の窓。</summary>
        public static Image Window(Transform parent, Color fill, float x, float y, float w, float h, float radius,
            float shadowAlpha, bool block)
        {
            // Later siblings draw over earlier ones, so the order is shadow behind, then the fill,
            // then the outline on top.
            Shadow(parent, x, y, w, h, radius, shadowAlpha, 24f, 6f);
            Image img = Round(parent, fill, x, y, w, h, radius, block);
            img.name = "Window";
            RoundOutline(parent, UiTheme.GoldAt(0.35f), x, y, w, h, radius, 1f);
            return img;
        }

        // --- 文字 ---

        public static TMP_Text Label(Transform parent, Font font, string text, float x, float y, float w, float h,
            int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            PlaceTopLeft(label.rectTransform, x, y, w, h);
            label.font = JpGothicFontAsset;
            label.text = text;
            label.fontSize = Fs(size);
            label.color = color;
            // TextAnchor's values run row by row from UpperLeft to LowerRight, so its integer
            // value indexes the table below.
            label.alignment = Alignments[(int)anchor];
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The order must match TextAnchor's, since Label indexes this table with it.
        /// </summary>
        static readonly TextAlignmentOptions[] Alignments =
        {
            TextAlignmentOptions.TopLeft, TextAlignmentOptions.Top, TextAlignmentOptions.TopRight,
            TextAlignmentOptions.Left, TextAlignmentOptions.Center, TextAlignmentOptions.Right,
            TextAlignmentOptions.BottomLeft, TextAlignmentOptions.Bottom, TextAlignmentOptions.BottomRight,
        };

        /// <summary>
        /// 文字幅の見積もり。全角は文字サイズ、半角はその半分。複数行なら最も長い行。
        /// </summary>
        public static float TextWidth(Font font, string text, int size, FontStyle style = FontStyle.Normal)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float widest = 0f, line = 0f;
            foreach (char c in text)
            {
                if (c == '\n') { line = 0f; continue; }
                // For example, "ab\nあい" at size 20 gives lines of 20 and 40, so the result is 40.
                line += CharWidth(c, size);
                widest = Mathf.Max(widest, line);
            }
            // Bold glyphs run about 5% wider.
            return style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? widest * 1.05f : widest;
        }

        /// <summary>
        /// 幅に収まるよう '\n' を入れる。句読点や閉じ括弧は行頭に置かず前の行にぶら下げ、開き括弧は行末に残さない。
        /// </summary>
        public static string WrapJp(Font font, string text, int size, float width)
        {
            // Empty text is returned unchanged, and null becomes an empty string.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length + 8);
            float line = 0f;
            foreach (char c in text)
            {
                if (c == '\n') { sb.Append(c); line = 0f; continue; }
                float cw = CharWidth(c, size);
                // line > 0 means a character that is wider than the width on its own still starts
                // its line. Characters in NoLineStart never trigger a break; they hang past the
                // width on the current line.
                if (line > 0f && line + cw > width && NoLineStart.IndexOf(c) < 0)
                {
                    char last = sb[sb.Length - 1];
                    // An opening bracket at the end of the line moves to the new line together
                    // with c. It is not moved when it is the only character on its line, which
                    // would leave that line empty. For example, width 40, size 20 and "あ「い" give
                    // "あ\n「い".
                    bool carry = NoLineEnd.IndexOf(last) >= 0 && sb.Length >= 2 && sb[sb.Length - 2] != '\n';
                    if (carry) sb.Length--;
                    sb.Append('\n');
                    line = 0f;
                    // The new line's width starts from the moved bracket before c is added.
                    if (carry) { sb.Append(last); line = CharWidth(last, size); }
                }
                sb.Append(c);
                line += cw;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Characters that must not begin a line; WrapJp lets them overrun the width instead.
        /// </summary>
        const string NoLineStart = "、。，．,.・：；:;？！?!ー…‥」』）］｝〉》】〕’”)]}ぁぃぅぇぉっゃゅょゎァィゥェォッャュョヮヵヶ々";
        /// <summary>
        /// Characters that must not end a line; WrapJp moves them down to the next line.
        /// </summary>
        const string NoLineEnd = "「『（［｛〈《【〔‘“([{";

        static float CharWidth(char c, int size)
        {
            // Half-width katakana and forms (U+FF61..U+FFDC) are narrow; every other char from
            // U+1100 up counts as full width.
            bool wide = c >= '\u1100' && !(c >= '\uFF61' && c <= '\uFFDC');
            return wide ? size : size * 0.5f;
        }

        /// <summary>文字のグリフを先にフォントへ載せる（初回表示の引っかかりを防ぐ）。</summary>
        public static IEnumerator WarmText(IEnumerable<string> texts)
        {
            // The method yields nothing, so all of its work happens during the first MoveNext,
            // which then returns false.
            if (texts == null) yield break;
            var chars = new StringBuilder();
            foreach (string t in texts) chars.Append(t);
            // All the strings are joined so that the font asset is updated in a single call.
            if (chars.Length > 0) JpGothicFontAsset.TryAddCharacters(chars.ToString());
        }

        /// <summary>スクリーン座標を rt の左上原点・下向きの座標へ。rt の外でも値を返す。変換できなければ null。</summary>
        public static Vector2? ScreenToTopLeft(RectTransform rt, Vector2 screen, Camera cam)
        {
            // Returns null when the screen point cannot be mapped onto rt's plane.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, cam, out Vector2 local)) return null;
            Rect r = rt.rect;
            // rect is measured from the pivot, so subtracting xMin and flipping from yMax gives
            // top-left, downward coordinates whatever the pivot is.
            return new Vector2(local.x - r.xMin, r.yMax - local.y);
        }

        // --- ボタン ---

        /// <summary>
        /// ボタン。子は Drop（影）・HoverGlow・Focus（フォーカス枠、既定は非表示）・TMP の文字の順。UiButtonHoverFx を付ける。
        /// </summary>
        public static Button Button(Transform parent, Font font, string label, float x, float y, float w, float h,
            Action onClick)
        {
            return MakeButton(parent, font, label, x, y, w, h, ButtonRadius, onClick);
        }

        /// <summary>丸い端のボタン（会話画面の操作ピル）。</summary>
        public static Button PillButton(Transform parent, Font font, string label, float x, float y, float w, float h,
            int fontSize, Action onClick, Color? bg = null)
        {
            // A radius of half the height gives the button semicircular ends.
            Button b = MakeButton(parent, font, label, x, y, w, h, h * 0.5f, onClick);
            SetFontSize(b, fontSize);
            StyleButton(b, bg ?? UiTheme.ButtonBg);
            return b;
        }

        /// <summary>押せない札（見出し・地点名）。z は前後の重なり用の奥行き。</summary>
        public static void PillPlate(Transform parent, Font font, string label, float x, float y, float w, float h,
            int fontSize, float z = 0f)
        {
            var go = new GameObject("PillPlate", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            PlaceTopLeft(rt, x, y, w, h);
            // Sets the position again with z after PlaceTopLeft, so the plate can sit in front of
            // or behind its siblings.
            rt.anchoredPosition3D = new Vector3(x, -y, z);
            // The children are placed at (0, 0) in the plate's own space, so they move with it.
            Round(go.transform, UiTheme.ButtonBg, 0f, 0f, w, h, h * 0.5f);
            RoundOutline(go.transform, UiTheme.GoldRim, 0f, 0f, w, h, h * 0.5f, 1f);
            Label(go.transform, font, label, 0f, 0f, w, h, fontSize, UiTheme.TextNormal, TextAnchor.MiddleCenter);
        }

        /// <summary>ピルの幅（文字幅と左右の余白）。</summary>
        public static float PillWidth(Font font, string label, int fontSize = 20)
        {
            // The size is scaled by Fs before measuring, so the width matches the rendered text.
            // For example, "決定" at 20 with a font scale of 1 gives 40 + 40 = 80.
            return Mathf.Ceil(TextWidth(font, label, Fs(fontSize)) + PillPadX * 2f);
        }

        /// <summary>閉じる（×）ボタン。</summary>
        public static Button CloseButton(Transform parent, Font font, float x, float y, float size, Action onClick)
        {
            Button b = MakeButton(parent, font, "×", x, y, size, size, size * 0.5f, onClick);
            b.name = "CloseButton";
            SetFontSize(b, 22);
            // A clear background leaves only the × glyph visible; MakeButton still adds the shadow
            // and hover glow.
            StyleButton(b, Color.clear);
            return b;
        }

        /// <summary>文字のないピルに三本線（メニュー）の印を描く。</summary>
        public static void MenuBars(Transform pill, float w, float h)
        {
            const float barW = 22f, gap = 7f;
            var go = new GameObject("MenuBars", typeof(RectTransform));
            go.transform.SetParent(pill, false);
            // The box is gap × 2 + 2 = 16 px tall and centered in the pill; the bars are centered
            // at 1, 8 and 15 within it. For example, with h 40 the box's top is at 12.
            PlaceTopLeft((RectTransform)go.transform, (w - barW) * 0.5f, h * 0.5f - gap - 1f, barW, gap * 2f + 2f);
            for (int i = 0; i < 3; i++)
            {
                Image bar = Panel(go.transform, UiTheme.TextNormal, 0f, i * gap, barW, 2f);
                bar.name = "Bar" + i;
                // A center pivot lets SetMenuOpen rotate each bar about its middle.
                bar.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                bar.rectTransform.anchoredPosition = new Vector2(barW * 0.5f, -(i * gap + 1f));
            }
        }

        /// <summary>
        /// root の下のメニュー印を開いた形（×）か三本線へ。instant に関わらずその場で切り替える。
        /// </summary>
        public static void SetMenuOpen(Transform root, bool open, bool instant = false)
        {
            // Includes inactive objects, so hidden menu marks are switched as well.
            foreach (RectTransform bars in root.GetComponentsInChildren<RectTransform>(true))
            {
                if (bars.name != "MenuBars" || bars.childCount < 3) continue;
                const float gap = 7f;
                for (int i = 0; i < 3; i++)
                {
                    var bar = (RectTransform)bars.GetChild(i);
                    // When open, all three bars move to the middle line and the outer two turn
                    // ±45° to form a ×, while the middle one is hidden by zero alpha. When closed,
                    // the spacing of 0, 7 and 14 and the normal text alpha come back.
                    float y = open ? gap : i * gap;
                    float angle = open ? (i == 0 ? 45f : i == 2 ? -45f : 0f) : 0f;
                    bar.anchoredPosition = new Vector2(bar.anchoredPosition.x, -(y + 1f));
                    bar.localRotation = Quaternion.Euler(0f, 0f, angle);
                    SetColorAlpha(bar.GetComponent<Image>(), open && i == 1 ? 0f : UiTheme.TextNormal.a);
                }
            }
        }

        /// <summary>ボタンの地の色。</summary>
        public static void StyleButton(Button b, Color bg)
        {
            if (b != null) SetColor(b.targetGraphic, bg);
        }

        /// <summary>主要な項目として強調する（太字と強調の縁）。</summary>
        public static void SetButtonEmphasis(Button b, bool on)
        {
            TMP_Text label = LabelOf(b);
            // Normal replaces any other style as well as bold.
            if (label != null) label.fontStyle = on ? FontStyles.Bold : FontStyles.Normal;
            var fx = b.GetComponent<UiButtonHoverFx>();
            if (fx != null) fx.SetEmphasis(on);
        }

        /// <summary>キー操作のフォーカス枠を出す・消す。Focus の子がなければ何もしない。</summary>
        public static void SetButtonFocused(Button b, bool on)
        {
            // Find searches only the button's direct children.
            Image focus = b.transform.Find("Focus")?.GetComponent<Image>();
            if (focus != null && focus.enabled != on) focus.enabled = on;
        }

        /// <summary>クリックされたのと同じく onClick を呼ぶ。null・非表示・押せないボタンは何もしない。</summary>
        public static void Activate(Button b)
        {
            // Applies the same checks a real click would face, so a hidden or disabled button
            // cannot be pressed this way.
            if (b == null || !b.isActiveAndEnabled || !b.IsInteractable()) return;
            b.onClick.Invoke();
        }

        static Button MakeButton(Transform parent, Font font, string label, float x, float y, float w, float h,
            float radius, Action onClick)
        {
            // The object is named after its label, or "Button" when the label is empty.
            var go = new GameObject(string.IsNullOrEmpty(label) ? "Button" : label, typeof(RectTransform), typeof(Image),
                typeof(Button));
            go.transform.SetParent(parent, false);
            PlaceTopLeft((RectTransform)go.transform, x, y, w, h);
            var bg = go.GetComponent<Image>();
            bg.sprite = UiSprites.Rounded(radius);
            // Sliced keeps the corners round at any button size.
            bg.type = Image.Type.Sliced;
            bg.color = UiTheme.ButtonBg;

            // Children draw in creation order, so the label added last stays above the glow and
            // focus rim.
            Shadow(go.transform, 0f, 0f, w, h, radius, 0.35f, 6f, 3f).name = "Drop";
            Image glow = Round(go.transform, UiTheme.ButtonHoverGlow, 0f, 0f, w, h, radius);
            glow.name = "HoverGlow";
            // The focus rim extends 2 px past each edge with a radius 2 larger, so it wraps around
            // the outside of the button.
            Image focus = RoundOutline(go.transform, UiTheme.ButtonFocusRim, -2f, -2f, w + 4f, h + 4f, radius + 2f, 2f);
            focus.name = "Focus";
            focus.enabled = false;
            Label(go.transform, font, label, 0f, 0f, w, h, ButtonFontSize, UiTheme.TextNormal, TextAnchor.MiddleCenter);

            var b = go.GetComponent<Button>();
            // Making the background the target graphic means StyleButton recolors only the
            // background.
            b.targetGraphic = bg;
            // onClick is a System.Action, so it is wrapped in a lambda to be added as a listener.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            UiButtonHoverFx.Attach(b, UiTheme.ButtonHoverGlow);
            return b;
        }

        /// <summary>
        /// Includes inactive children, so the label is found even while it is hidden.
        /// </summary>
        static TMP_Text LabelOf(Button b) => b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;

        static Image NewImage(Transform parent, string name, Sprite sprite, Color c, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            PlaceTopLeft(img.rectTransform, x, y, w, h);
            img.sprite = sprite;
            // Sliced applies only when a sprite is set; a Panel with no sprite keeps the default
            // type.
            if (sprite != null) img.type = Image.Type.Sliced;
            img.color = c;
            // Images do not take clicks by default; the callers that need clicks turn them on.
            img.raycastTarget = false;
            return img;
        }
    }
}
