// Stand-in for Unity: members added for the UI services (cursor hiding, screen capture, audio warm-up).
namespace UnityEngine
{
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static partial class ScreenCapture
    {
        // There is no renderer: the target keeps its blank pixels.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }

    public sealed partial class AudioClip
    {
        // No audio data is held, so there is nothing to load.
        public bool LoadAudioData() => true;
    }
}
