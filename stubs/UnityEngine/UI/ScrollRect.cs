// Stand-in for Unity, written from the game's callers: ScrollRect (wheel, drag, elastic or clamped movement,
// inertia, scrollbars, onValueChanged) and Scrollbar (value, size, handle anchors), after Unity's own rules.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler,
        IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1 }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        Scrollbar m_VerticalScrollbar;
        Vector2 m_Velocity, m_PointerStartLocalCursor, m_ContentStartPosition, m_PrevPosition;
        Rect m_ViewBounds, m_ContentBounds, m_PrevViewBounds, m_PrevContentBounds;
        bool m_Dragging, m_Scrolling;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (vertical && m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); onValueChanged = new ScrollRectEvent(); }

        public override bool IsActive() => base.IsActive() && content != null;

        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        protected override void OnDisable()
        {
            m_Dragging = m_Scrolling = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            UpdateBounds();
            Vector2 delta = data.scrollDelta;
            // Wheel up is positive in Unity's input but moves the content down.
            delta.y *= -1;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0;
            }
            m_Scrolling = true;
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            UpdateBounds();
            m_PointerStartLocalCursor = ScreenToLocal(viewRect, eventData.position);
            m_ContentStartPosition = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            UpdateBounds();
            var pointerDelta = ScreenToLocal(viewRect, eventData.position) - m_PointerStartLocalCursor;
            Vector2 position = m_ContentStartPosition + pointerDelta;
            // The offset to get the content into place, then a rubber-band pull past the ends when elastic.
            Vector2 offset = CalculateOffset(position - content.anchoredPosition);
            position += offset;
            if (movementType == MovementType.Elastic)
            {
                if (offset.x != 0) position.x -= RubberDelta(offset.x, m_ViewBounds.width);
                if (offset.y != 0) position.y -= RubberDelta(offset.y, m_ViewBounds.height);
            }
            SetContentAnchoredPosition(position);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position != content.anchoredPosition)
            {
                content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        protected virtual void LateUpdate()
        {
            if (!content) return;
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (deltaTime > 0f)
            {
                if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
                {
                    Vector2 position = content.anchoredPosition;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        // Elastic: spring back into place. Otherwise inertia, slowing by decelerationRate a second.
                        if (movementType == MovementType.Elastic && offset[axis] != 0)
                        {
                            float speed = m_Velocity[axis];
                            float smoothTime = m_Scrolling ? elasticity * 3f : elasticity;
                            position[axis] = SmoothDamp(content.anchoredPosition[axis], content.anchoredPosition[axis] + offset[axis], ref speed, smoothTime, deltaTime);
                            if (Mathf.Abs(speed) < 1) speed = 0;
                            m_Velocity[axis] = speed;
                        }
                        else if (inertia)
                        {
                            float v = m_Velocity[axis] * Mathf.Pow(decelerationRate, deltaTime);
                            if (Mathf.Abs(v) < 1) v = 0;
                            m_Velocity[axis] = v;
                            position[axis] += v * deltaTime;
                        }
                        else m_Velocity[axis] = 0;
                    }
                    if (movementType == MovementType.Clamped)
                    {
                        offset = CalculateOffset(position - content.anchoredPosition);
                        position += offset;
                    }
                    SetContentAnchoredPosition(position);
                }
                if (m_Dragging && inertia)
                {
                    Vector2 newVelocity = (content.anchoredPosition - m_PrevPosition) / deltaTime;
                    m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10);
                }
            }
            if (m_ViewBounds != m_PrevViewBounds || m_ContentBounds != m_PrevContentBounds || content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars(offset);
                onValueChanged.Invoke(normalizedPosition);
                UpdateBounds();
                m_PrevPosition = content.anchoredPosition;
                m_PrevViewBounds = m_ViewBounds;
                m_PrevContentBounds = m_ContentBounds;
            }
            if (m_VerticalScrollbar)
            {
                bool show = verticalScrollbarVisibility == ScrollbarVisibility.Permanent ? vertical : m_ContentBounds.height > m_ViewBounds.height + 0.01f;
                if (m_VerticalScrollbar.gameObject.activeSelf != show) m_VerticalScrollbar.gameObject.SetActive(show);
            }
            m_Scrolling = false;
        }

        void UpdateScrollbars(Vector2 offset)
        {
            if (!m_VerticalScrollbar) return;
            m_VerticalScrollbar.size = m_ContentBounds.height > 0
                ? Mathf.Clamp01((m_ViewBounds.height - Mathf.Abs(offset.y)) / m_ContentBounds.height) : 1;
            m_VerticalScrollbar.value = verticalNormalizedPosition;
        }

        public Vector2 normalizedPosition => new Vector2(NormalizedPosition(0), NormalizedPosition(1));

        public float verticalNormalizedPosition
        {
            get => NormalizedPosition(1);
            set => SetNormalizedPosition(value, 1);
        }

        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        float NormalizedPosition(int axis)
        {
            UpdateBounds();
            float contentSize = m_ContentBounds.size[axis], viewSize = m_ViewBounds.size[axis];
            float viewMin = m_ViewBounds.min[axis], contentMin = m_ContentBounds.min[axis];
            if (contentSize <= viewSize) return viewMin > contentMin ? 1 : 0;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!content) return;
            UpdateBounds();
            float hiddenLength = m_ContentBounds.size[axis] - m_ViewBounds.size[axis];
            float contentBoundsMinPosition = m_ViewBounds.min[axis] - value * hiddenLength;
            float newAnchoredPosition = content.anchoredPosition[axis] + contentBoundsMinPosition - m_ContentBounds.min[axis];
            Vector2 anchoredPosition = content.anchoredPosition;
            if (Mathf.Abs(anchoredPosition[axis] - newAnchoredPosition) > 0.01f)
            {
                anchoredPosition[axis] = newAnchoredPosition;
                content.anchoredPosition = anchoredPosition;
                m_Velocity[axis] = 0;
                UpdateBounds();
            }
        }

        // View and content bounds in the viewport's space; content smaller than the view counts as the view's size,
        // kept about its pivot, as in Unity.
        protected void UpdateBounds()
        {
            m_ViewBounds = viewRect.rect;
            if (!content) { m_ContentBounds = default; return; }
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners)
            {
                Vector2 p = viewRect.InverseTransformPoint(c);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            Vector2 size = max - min, center = (min + max) * 0.5f;
            Vector2 excess = m_ViewBounds.size - size;
            for (int axis = 0; axis < 2; axis++)
                if (excess[axis] > 0)
                {
                    center[axis] -= excess[axis] * (content.pivot[axis] - 0.5f);
                    size[axis] = m_ViewBounds.size[axis];
                }
            m_ContentBounds = new Rect(center - size * 0.5f, size);
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min + delta, max = m_ContentBounds.max + delta;
            if (horizontal)
            {
                if (min.x > m_ViewBounds.xMin) offset.x = m_ViewBounds.xMin - min.x;
                else if (max.x < m_ViewBounds.xMax) offset.x = m_ViewBounds.xMax - max.x;
            }
            if (vertical)
            {
                if (max.y < m_ViewBounds.yMax) offset.y = m_ViewBounds.yMax - max.y;
                else if (min.y > m_ViewBounds.yMin) offset.y = m_ViewBounds.yMin - min.y;
            }
            return offset;
        }

        static float RubberDelta(float overStretching, float viewSize)
            => (1 - 1 / (Mathf.Abs(overStretching) * 0.55f / viewSize + 1)) * viewSize * Mathf.Sign(overStretching);

        static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float deltaTime)
        {
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target, temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (target - current > 0f == output > target) { output = target; velocity = 0f; }
            return output;
        }

        // A screen point in a rect's local space (no rotation under a screen-space overlay canvas).
        internal static Vector2 ScreenToLocal(RectTransform rt, Vector2 screen) => rt.InverseTransformPoint(screen);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class ScrollEvent : UnityEvent<float> { }

        Direction m_Direction;
        RectTransform m_HandleRect;
        float m_Value, m_Size = 0.2f;

        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); onValueChanged = new ScrollEvent(); }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        // Not clamped, as in Unity, so a scroll rect pulled past its ends does not snap back through its callback.
        void Set(float input, bool sendCallback)
        {
            if (m_Value == input) return;
            m_Value = input;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(input);
        }

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

        // The handle spans size of the track, placed by value along the direction.
        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float movement = Mathf.Clamp01(m_Value) * (1 - m_Size);
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[axis] = reverse ? 1 - movement - m_Size : movement;
            max[axis] = reverse ? 1 - movement : movement + m_Size;
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }
    }
}
