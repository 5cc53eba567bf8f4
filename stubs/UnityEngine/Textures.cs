// Stand-in for Unity, written from the game's callers: Texture2D (keeps its pixels), Sprite, RenderTexture, Graphics and PNG conversion.
// There is no renderer: RenderTexture, Graphics.Blit and ReadPixels give blank pixels.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] m_Pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        /// <summary>
        /// Apply does nothing here. In Unity it uploads the pixel changes to the GPU, and
        /// makeNoLongerReadable, which is ignored here, would drop the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        internal void Reinitialize(int width, int height)
        {
            this.width = width; this.height = height; m_Pixels = new Color32[width * height];
        }

        // Reads from the (absent) renderer: the area is left blank (opaque black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Color.black);
        }

        // Rows go bottom-up as in Unity; PNG rows top-down.
        internal byte[] ToRgba(bool flip)
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = m_Pixels[(flip ? height - 1 - y : y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            return data;
        }

        internal void FromImage(ImageResult img)
        {
            Reinitialize(img.Width, img.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    m_Pixels[(height - 1 - y) * width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool rgb = tex.format == TextureFormat.RGB24;
            var rgba = tex.ToRgba(true);
            if (!rgb) return Png(rgba, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha);
            var data = new byte[tex.width * tex.height * 3];
            for (int i = 0, j = 0; i < data.Length; i += 3, j += 4) { data[i] = rgba[j]; data[i + 1] = rgba[j + 1]; data[i + 2] = rgba[j + 2]; }
            return Png(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable. In Unity, true makes the
        /// texture unreadable after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try { tex.FromImage(ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha)); return true; }
            catch (Exception) { return false; }
        }

        // The rows of the array are written as given (first row at the top of the PNG).
        public static byte[] EncodeArrayToPNG(byte[] array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            int comp = format == Experimental.Rendering.GraphicsFormat.R8G8B8_UNorm ? 3 : 4;
            int row = rowBytes == 0 ? (int)width * comp : (int)rowBytes;
            var packed = new byte[width * height * comp];
            for (int y = 0; y < height; y++) Array.Copy(array, y * row, packed, y * width * comp, width * comp);
            return Png(packed, (int)width, (int)height, comp == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha);
        }

        static byte[] Png(byte[] data, int w, int h, StbImageWriteSharp.ColorComponents comp)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(data, w, h, comp, ms);
            return ms.ToArray();
        }
    }

    // Slicing borders are taken and dropped: nothing is drawn.
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot and pixelsPerUnit are dropped here, so the sprite only keeps its texture and
        /// rect. Unity keeps both on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width; this.height = height;
        }
        /// <summary>
        /// Nothing is allocated and the call always reports success. Unity creates the GPU surface
        /// here.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Every call builds a new RenderTexture. Unity hands out pooled textures and reuses
        /// released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8_UNorm = 7 }
}

namespace UnityEngine.Rendering
{
    using Unity.Collections;

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_Data;
        /// <summary>
        /// A request is done at once here. In Unity a request completes only after the GPU has
        /// returned the data, frames later.
        /// </summary>
        public bool done => true;
        public bool hasError => m_Data == null;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(m_Data ?? System.Array.Empty<byte>()).ToArray());
    }

    // Read-backs are not supported (SystemInfo.supportsAsyncGPUReadback is false): a request returns blank RGBA data.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, TextureFormat dstFormat = TextureFormat.RGBA32)
            => new AsyncGPUReadbackRequest { m_Data = new byte[src.width * src.height * 4] };
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : System.IDisposable where T : struct
    {
        readonly T[] m_Array;
        internal NativeArray(T[] array) { m_Array = array; }
        public int Length => m_Array?.Length ?? 0;
        public void CopyTo(T[] array) => System.Array.Copy(m_Array, array, Length);
        /// <summary>
        /// Dispose frees nothing here because the data is a managed array. In Unity it releases
        /// native memory.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        /// <summary>
        /// The marker records nothing and Auto returns an empty scope, so no timings reach a
        /// profiler as they would in Unity.
        /// </summary>
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public readonly struct AutoScope : System.IDisposable { public void Dispose() { } }
    }
}
