// Stand-in for Unity, written from the game's callers: types the game passes around (Camera, Font, VideoClip) and small enums.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public partial class Camera : Behaviour
    {    }

    // Legacy font: a name and a size; text measuring uses the plain metric of the UI part.
    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public string[] fontNames { get; set; } = new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }
}

namespace UnityEngine.Video
{
    public sealed partial class VideoClip : Object
    {
        public double length { get; internal set; }
        public uint width { get; internal set; }
        public uint height { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
