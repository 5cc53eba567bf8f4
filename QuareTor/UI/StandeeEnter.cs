/*
 * Pure helpers that check standee entrance options given as strings, and compute from a 0..1
 * progress value the position offset and alpha of an entering standee. A direction string it does
 * not know gives no offset.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 立ち絵の登場の形。kind は fade（溶け込む）・slide（滑り込む）・fadeSlide（両方）、
    /// from は left・right・bottom、who は opp・me・both。
    /// </summary>
    public static class StandeeEnter
    {
        public static bool IsKind(string kind) => kind == "fade" || kind == "slide" || kind == "fadeSlide";
        public static bool IsFrom(string from) => from == "left" || from == "right" || from == "bottom";
        public static bool IsWho(string who) => who == "opp" || who == "me" || who == "both";

        /// <summary>画面の右半分に立つなら右から、左半分なら左から。</summary>
        public static string DefaultFrom(bool rightHalf) => rightHalf ? "right" : "left";

        /// <summary>登場の途中（appear01 が 0→1）の位置のずれ。y は上が正（anchoredPosition）。</summary>
        public static Vector2 SlideOffset(string kind, string from, float appear01, float slidePx)
        {
            // The plain fade kind never moves.
            if (kind != "slide" && kind != "fadeSlide") return Vector2.zero;
            // ease-out cubic: fast at first, settling into place.
            float rest = slidePx * Mathf.Pow(1f - Mathf.Clamp01(appear01), 3f);
            // rest is the distance still to travel. With slidePx 120 and appear01 0.5 it is 120 ×
            // 0.5³ = 15 px; at 0 it is the full 120 and at 1 it is none. The sign places the
            // standee on its entry side.
            switch (from)
            {
                case "left": return new Vector2(-rest, 0f);
                case "right": return new Vector2(rest, 0f);
                // A negative y starts the standee below its final spot, because y points up here.
                case "bottom": return new Vector2(0f, -rest);
                default: return Vector2.zero;
            }
        }

        /// <summary>登場の透明度。待ちの間は見せず、slide は待ちが済めば初めから不透明。</summary>
        public static float AppearAlpha(string kind, float appear01, bool delayDone)
        {
            if (!delayDone) return 0f;
            // fade and fadeSlide follow the progress, so fadeSlide at appear01 0.5 is half
            // transparent while it is still sliding.
            return kind == "slide" ? 1f : Mathf.Clamp01(appear01);
        }
    }
}
