// Stand-in for Unity, written from the game's callers (BacklogScrollRect, DialoguePanel, UiModal, TrialImportScreen):
// ScrollRect moves its content up and down by the wheel, keeps it in range (put back at once when clamped, eased back
// when elastic), drives its scrollbar and reports each move; Scrollbar places its handle. Every caller scrolls along y
// only, and the player sends no drag, so there is no drag or inertia here beyond the methods the game overrides.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        // Content position and heights when the last move was reported; NaN until the first report.
        Vector3 m_Reported = new Vector3(float.NaN, 0f, 0f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        // Seconds, roughly, that elastic content takes to come back into range.
        public float elasticity { get; set; } = 0.1f;
        // Inertia only follows a drag, which the player never sends: these are kept as set.
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; } = new ScrollRectEvent();
        // With no drag the content never carries a speed of its own.
        public Vector2 velocity => Vector2.zero;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        public virtual void StopMovement() { }

        // The wheel's notch up shows what lies above: the content moves down by scrollSensitivity a notch.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 to = content.anchoredPosition + new Vector2(0f, -data.scrollDelta.y * scrollSensitivity);
            if (movementType == MovementType.Clamped) to.y += OutOfRange(to.y - content.anchoredPosition.y);
            SetContentAnchoredPosition(to);
        }

        public virtual void OnBeginDrag(PointerEventData data) { }
        public virtual void OnDrag(PointerEventData data) { }
        public virtual void OnEndDrag(PointerEventData data) { }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!vertical) return;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, position.y);
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float back = OutOfRange(0f);
            if (back != 0f)
            {
                // Elastic content closes a share of the gap each frame and lands once under half a unit away.
                if (movementType == MovementType.Elastic && Mathf.Abs(back) >= 0.5f)
                    back *= 1f - Mathf.Exp(-Time.unscaledDeltaTime / Mathf.Max(0.001f, elasticity));
                SetContentAnchoredPosition(content.anchoredPosition + new Vector2(0f, back));
            }
            Span(out float bottom, out float top, out float viewBottom, out float viewTop);
            float contentHeight = top - bottom, viewHeight = viewTop - viewBottom;
            var now = new Vector3(content.anchoredPosition.y, contentHeight, viewHeight);
            if (now != m_Reported)
            {
                m_Reported = now;
                float position = Normalized(bottom, top, viewBottom, viewTop);
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.size = contentHeight > 0f ? Mathf.Clamp01(viewHeight / contentHeight) : 1f;
                    verticalScrollbar.value = position;
                }
                onValueChanged.Invoke(new Vector2(0f, position));
            }
            if (verticalScrollbar != null)
            {
                bool show = verticalScrollbarVisibility == ScrollbarVisibility.Permanent || contentHeight > viewHeight + 0.01f;
                if (verticalScrollbar.gameObject.activeSelf != show) verticalScrollbar.gameObject.SetActive(show);
            }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                Span(out float bottom, out float top, out float viewBottom, out float viewTop);
                return Normalized(bottom, top, viewBottom, viewTop);
            }
            set
            {
                if (content == null) return;
                Span(out float bottom, out float top, out float viewBottom, out float viewTop);
                float hidden = Mathf.Max(0f, (top - bottom) - (viewTop - viewBottom));
                float shift = viewBottom - value * hidden - bottom;
                if (Mathf.Abs(shift) > 0.01f) content.anchoredPosition += new Vector2(0f, shift);
            }
        }

        // 1 with the content's top at the view's top, 0 with its bottom at the view's bottom; 0 when nothing is hidden.
        static float Normalized(float bottom, float top, float viewBottom, float viewTop)
        {
            float hidden = (top - bottom) - (viewTop - viewBottom);
            return hidden > 0f ? (viewBottom - bottom) / hidden : 0f;
        }

        // How far the content, moved up by dy, must move again to be in range: its top no lower than the view's top
        // and its bottom no higher than the view's bottom; content shorter than the view keeps its top at the view's.
        float OutOfRange(float dy)
        {
            Span(out float bottom, out float top, out float viewBottom, out float viewTop);
            bottom += dy; top += dy;
            if (top < viewTop || top - bottom <= viewTop - viewBottom) return viewTop - top;
            if (bottom > viewBottom) return viewBottom - bottom;
            return 0f;
        }

        // The content's and the view's lower and upper edges, in the view's own space.
        void Span(out float bottom, out float top, out float viewBottom, out float viewTop)
        {
            RectTransform view = View;
            viewBottom = view.rect.yMin; viewTop = view.rect.yMax;
            bottom = top = 0f;
            if (content == null) return;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            bottom = float.MaxValue; top = float.MinValue;
            foreach (var c in corners)
            {
                float y = view.InverseTransformPoint(c).y;
                bottom = Mathf.Min(bottom, y);
                top = Mathf.Max(top, y);
            }
        }
    }

    // A vertical bar: the handle covers size of the track, from the bottom at value 0 to the top at value 1.
    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }

        RectTransform m_Handle;
        float m_Value, m_Size = 0.2f;

        public Direction direction { get; set; }
        public RectTransform handleRect { get => m_Handle; set { m_Handle = value; PlaceHandle(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); PlaceHandle(); } }
        public float value { get => m_Value; set { m_Value = value; PlaceHandle(); } }

        public void SetValueWithoutNotify(float input) => value = input;

        void PlaceHandle()
        {
            if (m_Handle == null) return;
            float from = Mathf.Clamp01(m_Value) * (1f - m_Size);
            m_Handle.anchorMin = new Vector2(0f, from);
            m_Handle.anchorMax = new Vector2(1f, from + m_Size);
        }
    }
}
