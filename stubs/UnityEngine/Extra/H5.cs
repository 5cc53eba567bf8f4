// Stand-in for Unity: members added for the UI toolkit (sliced sprites, additive material, OS font list, pointer to local point).
namespace UnityEngine
{
    public sealed partial class Sprite
    {
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite sprite = Create(texture, rect, pivot, pixelsPerUnit);
            sprite.border = border;
            return sprite;
        }
    }

    public sealed partial class Font
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames };
    }

    public partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    }

    public static partial class RectTransformUtility
    {
        // Screen-space overlay: world space is screen pixels, so the point maps through the inverse transform.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic
    {
        public virtual Material material { get; set; }
    }
}

namespace TMPro
{
    public partial class TMP_FontAsset
    {
        // A dynamic atlas takes every character.
        public bool TryAddCharacters(string characters, bool includeFontFeatures = false) => true;
    }
}
