// Stand-in for Unity, written from the game's callers: types the game passes around (Camera, Font, Shader, Material, VideoClip), Cursor, ScreenCapture and small enums.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal = 0, Bold = 1, BoldAndItalic = 3 }

    public class Camera : Behaviour { }

    // Legacy font: a name; text measuring uses the plain metric of the UI part.
    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "");
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class ScreenCapture
    {
        // There is no renderer: the target keeps its blank pixels.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }
}

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
