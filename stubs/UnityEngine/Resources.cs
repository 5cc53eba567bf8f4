// Stand-in for Unity, written from the game's callers: Resources read from the "Resources" folder beside the binaries.
// TextAsset from .json/.txt/.bytes, Texture2D and Sprite from .png, AudioClip from .wav; what is missing loads as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void Reset() => s_Cache.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            path = path.Replace('\\', '/').TrimStart('/');
            if (s_Cache.TryGetValue((path, systemTypeInstance), out var cached) && cached) return cached;
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            string name = Path.GetFileName(path);
            foreach (var file in Directory.GetFiles(dir))
            {
                if (Path.GetFileNameWithoutExtension(file) != name) continue;
                var asset = FromFile(file, systemTypeInstance);
                if (asset == null) continue;
                s_Cache[(path, systemTypeInstance)] = asset;
                return asset;
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest(() => Load(path, type));

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            var dir = Path.Combine(Root, path.Replace('\\', '/').Trim('/'));
            if (!Directory.Exists(dir)) return list.ToArray();
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                var rel = Path.GetRelativePath(Root, file).Replace('\\', '/');
                rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                if (Load(rel, typeof(T)) is T t && !list.Contains(t)) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>
        /// This frees nothing and leaves the cache as it is, unlike Unity, which unloads assets
        /// that are no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Object asset = null;
            // Only .json, .txt and .bytes become TextAssets here. Unity also imports other text
            // files, such as .xml, .csv and .yaml.
            if ((ext == ".json" || ext == ".txt" || ext == ".bytes") && type.IsAssignableFrom(typeof(TextAsset)))
                asset = new TextAsset(File.ReadAllBytes(file));
            else if (ext == ".png" && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
            {
                // Any .png loads either as a texture or as a sprite covering the whole image with
                // a centre pivot. In Unity, loading a Sprite succeeds only when the image was
                // imported as a sprite.
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(file))) return null;
                tex.name = Path.GetFileNameWithoutExtension(file);
                asset = type == typeof(Sprite)
                    ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f))
                    : tex;
            }
            else if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip)))
                asset = ReadWav(file);
            if (asset != null) asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        // Length from the header: data bytes / (rate * channels * bits / 8).
        static AudioClip ReadWav(string file)
        {
            using var r = new BinaryReader(File.OpenRead(file));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return null;
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return null;
            int channels = 1, rate = 44100, bits = 16;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32(); r.ReadInt16();
                    bits = r.ReadInt16();
                }
                else if (id == "data")
                {
                    float bytesPerSecond = rate * channels * bits / 8f;
                    // The clip carries only its length, without sample data. Formats other than
                    // .wav, such as .ogg or .mp3, which Unity imports, load as null here.
                    return new AudioClip { length = bytesPerSecond > 0 ? size / bytesPerSecond : 0f };
                }
                r.BaseStream.Position = next;
            }
            return null;
        }
    }
}
