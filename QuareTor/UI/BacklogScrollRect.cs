/*
 * A ScrollRect subclass that adds eased scrolling toward a target offset on top of Unity's drag
 * and inertia. MoveTo and the wheel set a clamped target and mark the view as following. Each
 * LateUpdate, TickFollow springs content.anchoredPosition.y toward that target, syncs the vertical
 * scrollbar, and fires a one-shot arrival callback when it gets there. Starting a drag cancels any
 * follow. Drags, wheel steps and inertia push the ActiveUntil and SuppressClickUntil time stamps
 * forward. Offsets run from 0 to Maximum.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuareTor.UI
{
    public sealed class BacklogScrollRect : ScrollRect
    {
        public bool Dragging { get; private set; }
        /// <summary>
        /// Unscaled-time stamp until which the view counts as recently used; each Touch sets it
        /// 0.65 s past now.
        /// </summary>
        public float ActiveUntil { get; private set; }
        /// <summary>
        /// Unscaled-time stamp set 0.12 s past the latest drag move or drag release.
        /// </summary>
        public float SuppressClickUntil { get; private set; }
        private bool _following;
        private float _target, _duration, _followVelocity;
        private Action _arrived;
        /// <summary>
        /// Largest scroll offset: content height minus viewport height, floored at 0, and 0 when
        /// either rect is missing. For example, 1500 of content in a 600 viewport gives 900.
        /// </summary>
        public float Maximum
        {
            get
            {
                return content == null || viewport == null ? 0f : Mathf.Max(0f, content.rect.height - viewport.rect.height);
            }
        }
        internal bool Following { get { return _following; } }
        public void Touch() { ActiveUntil = Time.unscaledTime + 0.65f; }
        /// <summary>
        /// Drops the pending arrival callback without invoking it, ends following, and stops the
        /// base class's inertia.
        /// </summary>
        public void CancelFollow()
        {
            _arrived = null;
            _following = false;
            _followVelocity = 0f;
            StopMovement();
        }
        public void MoveTo(float position, bool immediate = false, Action onArrived = null)
        {
            // The callback replaces any earlier one before the null check, so an earlier callback
            // is lost even when nothing moves.
            _arrived = onArrived;
            if (content == null) return;
            StopMovement();
            var from = content.anchoredPosition.y;
            _target = Mathf.Clamp(position, 0f, Maximum);
            // Duration grows with distance measured against three viewport heights. Moving 900 in
            // a 600 viewport gives 900/1800 = 0.5, so 0.18 s; three viewports or more gives 0.24
            // s. The Max(1, ...) guards a missing or zero-height viewport.
            _duration = Mathf.Lerp(0.12f, 0.24f,
                Mathf.Clamp01(Mathf.Abs(_target - from) / Mathf.Max(1f, viewport == null ? 0f : viewport.rect.height * 3f)));
            _following = true;
            Touch();
            // In immediate mode, with reduced motion, or outside play mode, the content jumps to
            // the target and one tick runs at once, which syncs the scrollbar and fires the
            // callback now.
            if (immediate || GameSettings.ReduceUiMotion || !Application.isPlaying)
            {
                _followVelocity = 0f;
                Ui.SetAnchored(content, new Vector2(0f, _target));
                TickFollow(1f);
            }
        }
        public void MoveBy(float distance)
        {
            if (content == null || distance == 0f) return;
            // Wheel steps reverse while eased; drags already own the position.
            bool reverse = _following && distance * (_target - content.anchoredPosition.y) < 0f;
            if (reverse) _followVelocity = 0f;
            MoveTo((_following && !reverse ? _target : content.anchoredPosition.y) + distance);
        }
        public override void OnScroll(PointerEventData data)
        { if (!IsActive() || Dragging || content == null) return; MoveBy(-data.scrollDelta.y * scrollSensitivity); }
        public override void OnBeginDrag(PointerEventData data)
        {
            // Only the left button starts a drag; other buttons leave all state and base handling
            // untouched.
            if (data.button != PointerEventData.InputButton.Left) return;
            CancelFollow();
            Dragging = true;
            Touch();
            base.OnBeginDrag(data);
        }
        public override void OnDrag(PointerEventData data)
        {
            base.OnDrag(data);
            if (!Dragging || content == null) return;
            // Refreshed on every drag move, so the stamp trails the latest movement by 0.12 s.
            SuppressClickUntil = Time.unscaledTime + 0.12f;
            Touch();
        }
        protected override void SetContentAnchoredPosition(Vector2 position)
        {
            // Allows 18 units of overshoot past each end for the elastic rubber band; with reduced
            // motion the position is hard-clamped to 0..Maximum.
            float rubber = GameSettings.ReduceUiMotion ? 0 : 18;
            position.y = Mathf.Clamp(position.y, -rubber, Maximum + rubber);
            base.SetContentAnchoredPosition(position);
        }
        public override void OnEndDrag(PointerEventData data)
        {
            base.OnEndDrag(data);
            if (data.button != PointerEventData.InputButton.Left) return;
            Dragging = false;
            SuppressClickUntil = Time.unscaledTime + 0.12f;
            Touch();
        }
        protected override void LateUpdate()
        {
            // Chosen every frame so a change to the reduced-motion setting takes effect without
            // rebuilding the view.
            movementType = GameSettings.ReduceUiMotion ? MovementType.Clamped : MovementType.Elastic;
            // The follow step runs before base.LateUpdate in the same frame.
            TickFollow(Time.unscaledDeltaTime);
            base.LateUpdate();
            // Keep the handle at least 40px tall after layout/resize.
            if (verticalScrollbar != null && viewport != null)
            {
                // A 600-unit viewport gives a minimum handle size of 40/600 ≈ 0.067; a viewport
                // under 40 units tall forces a full-size handle.
                float want = Mathf.Min(1f, 40f / Mathf.Max(1f, viewport.rect.height));
                if (verticalScrollbar.size < want) verticalScrollbar.size = want;
            }
            // Inertia or elastic movement faster than 1 unit per second keeps the view marked as
            // active.
            if (velocity.sqrMagnitude > 1f) Touch();
        }
        internal void TickFollow(float dt)
        {
            if (!_following || content == null) return;
            // Track the live end while it lengthens (new logs land as we read);
            // the one-shot arrival callback still means "reached the goal".
            float goal = Mathf.Clamp(_target, 0f, Maximum);
            // With reduced motion the goal is reached in one tick; otherwise UxTuning.Spring moves
            // toward it, carrying velocity across frames in _followVelocity.
            float at = GameSettings.ReduceUiMotion ? goal
                : UxTuning.Spring(content.anchoredPosition.y, goal, ref _followVelocity, dt, _duration);
            at = Mathf.Clamp(at, 0f, Maximum);
            Ui.SetAnchored(content, new Vector2(0f, at));
            if (verticalScrollbar != null)
                verticalScrollbar.SetValueWithoutNotify(Maximum <= 0f ? 1f : 1f - content.anchoredPosition.y / Maximum);
            // The test is exact equality, so the follow ends only when the spring or the clamp
            // lands exactly on the goal. The callback is cleared before it is invoked, so a MoveTo
            // made inside it can install a new one.
            if (at == goal)
            {
                _following = false;
                _followVelocity = 0f;
                var c = _arrived; _arrived = null; c?.Invoke();
            }
        }
        /// <summary>
        /// Disabling discards the pending callback without calling it and clears drag, follow and
        /// click-suppression state.
        /// </summary>
        protected override void OnDisable()
        {
            _arrived = null;
            _following = Dragging = false;
            _followVelocity = 0f;
            SuppressClickUntil = 0f;
            base.OnDisable();
        }
        // Row top edge measured from content top; viewport is in content space.
        internal static float RevealTarget(float current, float top, float height, float viewportHeight)
        {
            // Returns the offset that brings a row into view with a 12-unit margin, or current
            // when no move is needed. Rows taller than the viewport minus both margins take the
            // branch below.
            const float margin = 12f;
            if (height > viewportHeight - margin * 2f)
            {
                // Long logs stay pannable instead of snapping one row's reveal or tail.
                var s = Mathf.Min(80f, viewportHeight * 0.25f);
                // A long row stays put while it overlaps the view's middle band by at least s. For
                // a 400 viewport s is 80; with current 0, a row at 300 with height 500 satisfies
                // 300 < 320 and 800 > 80, so 0 is returned.
                if (top < current + viewportHeight - s && top + height > current + s)
                    return current;
                // Otherwise a long row below the current offset gets its top aligned with the
                // margin, and one starting above it gets its bottom aligned.
                return Mathf.Max(0f, top >= current
                    ? top - margin : top + height - viewportHeight + margin);
            }
            // A short row above the margin scrolls so its top sits 12 units below the view top;
            // with current 200 and top 150, the result is 138.
            if (top < current + margin) return Mathf.Max(0f, top - margin);
            // A short row below the margin scrolls so its bottom sits 12 units above the view
            // bottom; with current 0, viewport 400, top 380 and height 40, the result is 32. This
            // result is not clamped to the maximum offset.
            if (top + height > current + viewportHeight - margin)
                return top + height - viewportHeight + margin;
            return current;
        }
    }
}
