// Stand-in for Unity, written from the game's callers: CanvasScaler keeps its values (the stand-in's screen is the
// 1280x720 reference the game lays out in), GraphicRaycaster lets its canvas take the pointer while enabled, and
// RectMask2D clips what ScreenReader sees and hits to its rect.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        protected override void OnEnable() { base.OnEnable(); PointerInput.Hook(); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }
}
