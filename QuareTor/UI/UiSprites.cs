/*
 * Builds white alpha-mask sprites in code and caches each by a key, leaving colour to the Image
 * that shows them. Each shape passes Get an alpha function sampled at pixel centres. The rounded
 * shapes use a (2r+2)-square texture whose r-pixel nine-slice border keeps the corners fixed while
 * the flat 2 px middle stretches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 実行時に作る白いスプライト（角丸・枠・影・光・グラデーション・三角）。色は Image 側で付ける。
    /// </summary>
    public static class UiSprites
    {
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>角丸の塗り。半径 px を 9 分割の縁にする。</summary>
        public static Sprite Rounded(float radius)
        {
            // Radius is rounded up and kept at least 1: radius 10 gives a 22×22 texture with
            // border 10.
            int r = Mathf.Max(1, Mathf.CeilToInt(radius));
            // Alpha falls from 1 to 0 across one pixel around distance r; at the corner pixel
            // (0.5, 0.5) with r = 10 the distance is about 13.4, so alpha is 0.
            return Get("round" + r, 2 * r + 2, 2 * r + 2, r, (x, y) => Mathf.Clamp01(r - CornerDistance(x, y, r) + 0.5f));
        }

        /// <summary>角丸の枠線。</summary>
        public static Sprite Ring(float radius, float thickness)
        {
            int r = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(radius, thickness)));
            float t = Mathf.Max(0.5f, thickness);
            return Get("ring" + r + "_" + t, 2 * r + 2, 2 * r + 2, r, (x, y) =>
            {
                float inset = r - CornerDistance(x, y, r);
                // inset is the depth in from the outer edge; the first factor fades the outside
                // and the second fades past depth t, so with t = 2, inset 1 gives 1 and inset 3
                // gives 0.
                return Mathf.Clamp01(inset + 0.5f) * Mathf.Clamp01(t - inset + 0.5f);
            });
        }

        /// <summary>縁がぼけた角丸（影）。</summary>
        public static Sprite Soft()
        {
            const int r = 16;
            return Get("soft", 2 * r + 2, 2 * r + 2, r, (x, y) =>
            {
                float k = Mathf.Clamp01((r - CornerDistance(x, y, r)) / r);
                return k * k * (3f - 2f * k);
            });
        }

        /// <summary>中心から外へ消える円形の光。</summary>
        public static Sprite Glow()
        {
            return Get("glow", 64, 64, 0, (x, y) =>
            {
                float d = Mathf.Clamp01(Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f)) / 32f);
                return (1f - d) * (1f - d);
            });
        }

        /// <summary>周辺減光。中央は透明で、四隅ほど濃い。</summary>
        public static Sprite Vignette()
        {
            return Get("vignette", 64, 64, 0, (x, y) =>
            {
                // 45.25 is about half the diagonal of the 64 square, so d nears 1 in the corners;
                // alpha stays 0 until d passes 0.45, then smoothsteps up.
                float d = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f)) / 45.25f;
                float k = Mathf.Clamp01((d - 0.45f) / 0.55f);
                return k * k * (3f - 2f * k);
            });
        }

        /// <summary>縦のグラデーション。top なら上が不透明で下へ消える。</summary>
        public static Sprite Gradient(bool top)
        {
            return Get(top ? "fadeTop" : "fadeBottom", 2, 32, 0, (x, y) => top ? y / 32f : 1f - y / 32f);
        }

        /// <summary>両端が消える横の帯。</summary>
        public static Sprite Band()
        {
            // Alpha ramps over 8 px from each end, leaving the middle 16 px fully opaque.
            return Get("band", 32, 2, 0, (x, y) => Mathf.Clamp01(Mathf.Min(x, 32f - x) / 8f));
        }

        /// <summary>右向きの三角。</summary>
        public static Sprite Triangle()
        {
            return Get("triangle", 16, 16, 0, (x, y) =>
                Mathf.Clamp01((1f - 2f * Mathf.Abs(y / 16f - 0.5f) - x / 16f) * 16f + 0.5f));
        }

        // Distance from the pixel centre to the flat 2 px middle of a (2r+2)-wide texture.
        static float CornerDistance(float x, float y, int r)
        {
            float dx = x - Mathf.Clamp(x, r, r + 2), dy = y - Mathf.Clamp(y, r, r + 2);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // Alpha is sampled at each pixel centre (x + 0.5, y + 0.5), with y counted from the bottom.
        static Sprite Get(string key, int w, int h, int border, Func<float, float, float> alpha)
        {
            // A destroyed sprite compares equal to null in Unity, so it is rebuilt rather than
            // returned.
            if (Cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "UiSprite." + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x + 0.5f, y + 0.5f)));
            // No mipmaps are built, and the pixel copy in memory is released, so the texture can
            // no longer be read.
            tex.Apply(false, true);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.DontSave;
            return Cache[key] = sprite;
        }
    }
}
