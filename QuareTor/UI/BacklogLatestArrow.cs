/*
 * Animates the down arrow inside the jump-to-latest button. Create builds the arrow label under
 * the button and routes the relay's enter, exit and final callbacks to Hover, which wakes the
 * component and applies a frame at once. Update then eases the arrow's downward offset toward its
 * target and disables the component once it lands.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuareTor.UI
{
    /// <summary>
    /// The floating shortcut into the newest line: a gold down arrow on the
    /// button that slides down while the button is hovered.
    /// </summary>
    internal sealed class BacklogLatestArrow : MonoBehaviour
    {
        RectTransform _arrow;
        bool _hover;
        float _offset;

        internal static BacklogLatestArrow Create(Button button, Font font)
        {
            var go = new GameObject("LatestArrow", typeof(RectTransform));
            go.transform.SetParent(button.transform, false);
            Ui.PlaceTopLeft((RectTransform)go.transform, 18f,
                0, 22f, 48f);
            var fx = go.AddComponent<BacklogLatestArrow>();
            fx._arrow = Ui.Label(go.transform, font, "↓", 0, 0, 22f, 48f,
                20, UiTheme.Gold, TextAnchor.MiddleCenter).rectTransform;
            UiPointerRelay.Attach(button.gameObject, fx,
                _ => fx.Hover(UiInputProfile.HasHover), _ => fx.Hover(false), null, null,
                () => fx.Hover(false));
            // The arrow starts at rest, so no ticking is needed until the first hover.
            fx.enabled = false;
            return fx;
        }

        internal void Hover(bool hover)
        {
            _hover = hover;
            enabled = true;
            Tick(0);
        }

        void Update() { Tick(Time.unscaledDeltaTime); }

        internal void Tick(float dt)
        {
            // Reduced motion pins the target to zero, so the arrow never moves; without hover it
            // also returns to zero.
            float target = _hover && !GameSettings.ReduceUiMotion ? UxTuning.BacklogArrowPx : 0;
            _offset = GameSettings.ReduceUiMotion ? 0 : UxTuning.Follow(_offset, target, dt, UxTuning.BacklogArrowSec);
            // The offset is negated because a positive offset means moving down.
            Ui.SetAnchored(_arrow, new Vector2(0f, -_offset));
            if (_offset == target) enabled = false;
        }

        void OnDisable()
        {
            // Only a real deactivation of the hierarchy resets the arrow; when Tick disables the
            // component after settling, its position is kept.
            if (gameObject.activeInHierarchy || _arrow == null) return;
            _hover = false;
            _offset = 0;
            Ui.SetAnchored(_arrow, Vector2.zero);
        }
    }
}
