/*
 * Caches one solid-colour sprite per colour and size, so repeated UI parts share a texture instead
 * of each creating their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// UI部品の使い回し。ベタ塗りスプライトは同色同寸なら1枚を共有する。
    /// </summary>
    public static class ScriptKit
    {
        static readonly Dictionary<(int, int, int), Sprite> _solids = new Dictionary<(int, int, int), Sprite>();

        /// <summary>指定色・指定サイズのベタ塗りスプライトを返す。同色同寸は共有。</summary>
        public static Sprite Solid(Color color, int width = 6, int height = 14)
        {
            Color32 c = color;
            // The key packs the RGBA bytes into one int alongside width and height. For example,
            // opaque white packs to 0xFFFFFFFF, which is -1 as an int.
            var key = (((int)c.r << 24) | ((int)c.g << 16) | ((int)c.b << 8) | c.a, width, height);
            // A cached sprite that Unity reports as destroyed counts as missing, so it is rebuilt
            // and replaces the stale entry.
            if (_solids.TryGetValue(key, out var sprite) && sprite != null) return sprite;

            // RGBA32 / 非mipmap。
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            tex.SetPixels32(pixels);
            // Uploads the pixels without mipmaps and marks the texture no longer readable, which
            // drops its CPU-side copy.
            tex.Apply(false, true);
            sprite = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
            _solids[key] = sprite;
            return sprite;
        }
    }
}
