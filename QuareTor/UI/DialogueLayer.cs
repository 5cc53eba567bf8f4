/*
 * Creates 1280×720 layer objects under a UI root. MakeBatch can then give a layer its own nested
 * Canvas and, if asked, a GraphicRaycaster.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    internal static class DialogueLayer
    {
        public static Transform NewFullscreen(Transform root, string name, bool fadeable = false)
        {
            var layer = fadeable
                ? new GameObject(name,
                    typeof(RectTransform), typeof(CanvasGroup))
                : new GameObject(name, typeof(RectTransform));
            // worldPositionStays is false so local values are kept, which puts the PlaceTopLeft
            // placement that follows in the root's space.
            layer.transform.SetParent(root, false);
            Ui.PlaceTopLeft((RectTransform)layer.transform, 0f, 0f, 1280f, 720f);
            return layer.transform;
        }

        /// <summary>
        /// レイヤーに並び順を上書きしない <see cref="Canvas"/> を付け、描画のまとまりを分ける。
        /// </summary>
        public static void MakeBatch(Transform layer, bool raycasts = false)
        {
            // Looked up before AddComponent because GetComponentInParent also checks the object
            // itself and would otherwise return the new Canvas.
            var inherited = layer.GetComponentInParent<Canvas>();
            var canvas = layer.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = false;
            if (inherited != null)
                // 親 Canvas の追加シェーダーチャンネルを引き継ぐ。
                canvas.additionalShaderChannels = inherited.additionalShaderChannels;
            if (raycasts)
                layer.gameObject.AddComponent<GraphicRaycaster>();
        }
    }
}
