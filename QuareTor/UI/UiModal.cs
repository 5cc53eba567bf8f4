/*
 * Static builders for modal parts placed in a 1280×720 top-left layout: a full-area dimming
 * backdrop, a rounded panel made of fill, rim and optional shadow, and a transparent button.
 * Backdrop is built on InvisibleButton. The optional ScrollIntoView component scrolls a
 * surrounding ScrollRect when its button is selected.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>モーダルの部品：全面の暗幕、窓の板、見えないボタン。</summary>
    public static class UiModal
    {
        const float PanelRadius = 14f;

        /// <summary>窓の板。Fill が地、Rim が金の縁。</summary>
        public sealed class Plate
        {
            public Image Fill;
            public Image Rim;
        }

        /// <summary>
        /// 全面を dimAlpha で暗くし、押されたら onClick を呼ぶ幕。キー操作のフォーカスは受けない。
        /// </summary>
        public static Button Backdrop(Transform parent, string name, float dimAlpha, Action onClick)
        {
            // The backdrop spans the whole 1280×720 reference area from the origin.
            Button b = InvisibleButton(parent, name, 0f, 0f, 1280f, 720f, onClick);
            b.image.color = new Color(0f, 0f, 0f, dimAlpha);
            // Navigation None also makes UiNavigation.Bind skip this button.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            return b;
        }

        /// <summary>角丸の窓の板。shadow なら下に影を敷く。</summary>
        public static Plate Panel(Transform parent, float x, float y, float w, float h, bool shadow = false)
        {
            // The shadow is created first, so it sits below the fill and the rim in sibling order.
            if (shadow) Ui.Shadow(parent, x, y, w, h, PanelRadius, 0.5f, 18f, 6f).name = "ModalShadow";
            var plate = new Plate
            {
                // The fill takes clicks so a press inside the window does not reach the backdrop.
                Fill = Ui.Round(parent, UiTheme.WindowFill, x, y, w, h, PanelRadius, true),
                Rim = Ui.RoundOutline(parent, UiTheme.GoldRim, x, y, w, h, PanelRadius, 1.5f),
            };
            plate.Fill.name = "ModalPanel";
            plate.Rim.name = "ModalRim";
            return plate;
        }

        /// <summary>
        /// 透明な押下面。scrollToVisible なら選ばれたときに囲むスクロールの中で見える位置まで送る。
        /// </summary>
        public static Button InvisibleButton(Transform parent, string name, float x, float y, float w, float h,
            Action onClick, bool scrollToVisible = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Ui.PlaceTopLeft((RectTransform)go.transform, x, y, w, h);
            var img = go.GetComponent<Image>();
            // The image is drawn clear but still serves as the button's target graphic, so the
            // button takes clicks while nothing shows.
            img.color = Color.clear;
            var b = go.GetComponent<Button>();
            b.targetGraphic = img;
            // A null onClick adds no listener.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            if (scrollToVisible) go.AddComponent<ScrollIntoView>();
            return b;
        }

        sealed class ScrollIntoView : MonoBehaviour, ISelectHandler
        {
            /// <summary>
            /// Example: a button whose ancestors up to the content sum to y −300 has top 300; at
            /// height 40 its bottom is 340, and with a view of 200 at content y 0 the content moves
            /// to 140; if the content were at 400, it would move up to 300.
            /// </summary>
            public void OnSelect(BaseEventData eventData)
            {
                ScrollRect scroll = GetComponentInParent<ScrollRect>();
                if (scroll == null || scroll.content == null) return;
                RectTransform content = scroll.content;
                RectTransform view = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
                // Top of this button below the top of the content (top-left placement, y down).
                float top = 0f;
                for (Transform t = transform; t != null && t != content; t = t.parent)
                    top -= ((RectTransform)t).anchoredPosition.y;
                float bottom = top + ((RectTransform)transform).sizeDelta.y;
                Vector2 pos = content.anchoredPosition;
                if (top < pos.y) pos.y = top;
                else if (bottom > pos.y + view.sizeDelta.y) pos.y = bottom - view.sizeDelta.y;
                content.anchoredPosition = pos;
            }
        }
    }
}
