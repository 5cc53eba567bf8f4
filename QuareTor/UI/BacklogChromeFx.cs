using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QuareTor.UI
{
    /// <summary>
    /// The transient left rail for content hover *and* track scrolling.
    /// It fades the scroll bar away when the player is doing neither, widening
    /// to make the gold indicator bigger and fading it up on either.
    /// </summary>
    public sealed class BacklogChromeFx : MonoBehaviour
    {
        BacklogScrollRect _scroll;
        Image _ink;
        bool _hover;
        bool _held;
        float _strength;

        public void Init(BacklogScrollRect scroll, Image ink)
        {
            _scroll = scroll;
            _ink = ink;
            UiPointerRelay.Attach(gameObject, this, d => OnPointerEnter(d), d => OnPointerExit(d),
                d => OnPointerDown(d), d => OnPointerUp(d), () => { _hover = _held = false; enabled = true; },
                deselect: null, scroll: null);
        }
        public void OnPointerEnter(PointerEventData e){ _hover = UiInputProfile.HasHover; enabled = true; }
        public void OnPointerExit(PointerEventData e){ _hover = false; enabled = true; }
        public void OnPointerDown(PointerEventData e){ _held = true; _scroll.CancelFollow(); _scroll.Touch(); enabled = true; }
        public void OnPointerUp(PointerEventData e){ _held = false; _scroll.Touch(); }
        // Activity seen by the scroll rect (a wheel step). The time, not input, owns when it ends.
        public void Wake() { enabled = true; }

        void Update() { Tick(Time.unscaledTime, Time.unscaledDeltaTime); }

        internal void Tick(float now, float dt)
        {
            if (_scroll == null || _ink == null) return;
            // Full strength while the rail is held, hovered, or inside the scroll rect's activity
            // window; the window's end time is the only thing that lets it fade after a wheel
            // step.
            float target = _held || _hover || now < _scroll.ActiveUntil ? 1f : 0f;
            // MoveTowards at dt/0.12 covers the whole 0..1 range in 0.12 s; with reduced motion it
            // snaps.
            _strength = GameSettings.ReduceUiMotion
                ? target : Mathf.MoveTowards(_strength, target, dt / 0.12f);
            // Width runs from 5 px at rest to 9 px at full strength; zero height leaves the
            // vertical extent to the anchors.
            var size = new Vector2(
                Mathf.Lerp(5f, 9f, _strength), 0f);
            // Re-writing the same size invalidates the layout every frame for nothing.
            if (_ink.rectTransform.sizeDelta != size) _ink.rectTransform.sizeDelta = size;
            Ui.SetColor(_ink, UiTheme.GoldAt(Mathf.Lerp(0.42f, 0.9f, _strength)));
            // The component switches itself off only once faded fully out; every input handler
            // sets enabled again.
            if (target == 0f && _strength == 0f) enabled = false;
        }

        /// <summary>
        /// Input flags are cleared only when the object leaves the hierarchy, so disabling the
        /// component while idle keeps a held or hovered state.
        /// </summary>
        void OnDisable() { if (!gameObject.activeInHierarchy) _hover = _held = false; }
    }
}
