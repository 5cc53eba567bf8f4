/*
 * Draws a backlog row's feedback layers on its button and eases them from pointer and list state.
 * Create adds wash, shade and outline layers stretched over the row, plus a rail and an underline
 * panel, and routes the button's pointer events here. Bind snaps a recycled row to its new state
 * with no hover. SetState, Commit, Arrive and the pointer handlers set targets and enable the
 * component. Tick then moves each level toward its target, writes colors and sizes, and disables
 * itself once everything has settled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QuareTor.UI
{
    /// <summary>
    /// All of a backlog row's pointer feedback, in one component: the
    /// gold selection wash, a hover shade, hover's speaker underline, the
    /// selected accent rail, and the arrival flash.
    /// </summary>
    public sealed class BacklogRowFx : MonoBehaviour
    {
        Image _wash;
        Image _hoverShade;
        Image _rail;
        Image _outline;
        Image _hoverUnderline;
        /// <summary>
        /// The booleans are targets from input and list state; the floats below are the levels Tick
        /// eases toward them.
        /// </summary>
        bool _hover, _pressed, _selected, _playing;
        float _selection, _light, _commit, _arrival, _underline;
        bool _underlineFromRight;
        RectTransform _rect;

        public static BacklogRowFx Create(Button button)
        {
            var fx = button.gameObject.AddComponent<BacklogRowFx>();
            fx._rect = (RectTransform)button.transform;
            fx._wash = Ui.Round(button.transform, Color.clear, 0, 0, fx._rect.rect.width,
                fx._rect.rect.height, 8, true);
            fx._wash.name = "SelectionWash";
            fx._hoverShade = Ui.Round(button.transform, Color.clear, 0, 0, fx._rect.rect.width,
                fx._rect.rect.height, 8, true);
            fx._hoverShade.name = "HoverShade";
            fx._outline = Ui.RoundOutline(button.transform, Color.clear, 0, 0, fx._rect.rect.width,
                fx._rect.rect.height, 8, 1f, raycastTarget: false);
            fx._outline.name = "Focus";
            // Stretching these layers over the row keeps them covering it if it resizes; the rail
            // and underline are sized in Tick instead.
            foreach (var full in new[] { fx._wash, fx._hoverShade, fx._outline })
            {
                full.rectTransform.anchorMin = Vector2.zero;
                full.rectTransform.anchorMax = Vector2.one;
                full.rectTransform.offsetMin = full.rectTransform.offsetMax = Vector2.zero;
            }
            // A 3 px bar with a 10 px inset.
            fx._rail = Ui.Panel(button.transform, Color.clear, 3, 10, 3, 1, raycastTarget: false);
            fx._rail.name = "SelectionRail";
            // Hover's speaker underline.
            fx._hoverUnderline = Ui.Panel(button.transform, Color.clear, 16,
                Mathf.Max(2f, fx._rect.rect.height - 3f), Mathf.Max(1f, fx._rect.rect.width - 32f), 2, raycastTarget: false);
            fx._hoverUnderline.name = "HoverUnderline";
            UiPointerRelay.Attach(button.gameObject, fx, fx.OnPointerEnter, fx.OnPointerExit, fx.OnPointerDown, fx.OnPointerUp,
                () => fx.OnPointerExit(null));
            fx.enabled = false;
            return fx;
        }

        /// <summary>
        /// Recycled-row reset for the virtualized list; the pool rebinds rows
        /// without input.
        /// </summary>
        public void Bind(bool selected, bool playing)
        {
            _hover = _pressed = false;
            _commit = _arrival = 0;
            _selected = selected;
            _playing = playing;
            // Selection snaps instead of easing, so a reused row does not fade out the state of
            // the line it showed before.
            _selection = selected ? 1 : 0;
            _light = _underline = 0;
            _underlineFromRight = false;
            if (_hoverUnderline != null) Ui.SetColorAlpha(_hoverUnderline, 0);
            // Tick(1) writes the snapped levels; afterwards the row keeps updating only if it is
            // playing.
            Tick(1);
            enabled = playing;
        }

        /// <summary>Updates the selected and playing state, easing toward it.</summary>
        public void SetState(bool selected, bool playing)
        {
            if (_selected == selected && _playing == playing) return;
            _selected = selected;
            _playing = playing;
            enabled = true;
            // With reduced motion or in edit mode the new state is applied at once, since Update
            // does not run for this component outside play mode.
            if (GameSettings.ReduceUiMotion || !Application.isPlaying) Tick(1);
        }

        public void Commit()
        {
            _commit = 1;
            enabled = true;
        }

        public void Arrive()
        {
            // With reduced motion the arrival flash is skipped entirely.
            if (GameSettings.ReduceUiMotion) return;
            _arrival = 1;
            enabled = true;
            Tick(0);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // The side is chosen only while the underline is fully collapsed, so re-entering
            // mid-animation does not flip its direction.
            if (_underline == 0 && e != null)
            {
                var local = Ui.ScreenToTopLeft(_rect, e.position, e.enterEventCamera);
                // The underline grows from the side the pointer entered on.
                _underlineFromRight = local.HasValue && local.Value.x > _rect.rect.width * 0.5f;
            }
            _hover = UiInputProfile.HasHover;
            enabled = true;
            if (GameSettings.ReduceUiMotion || !Application.isPlaying) Tick(1);
        }

        public void OnPointerExit(PointerEventData e)
        {
            _hover = _pressed = false;
            enabled = true;
            if (GameSettings.ReduceUiMotion || !Application.isPlaying) Tick(1);
        }
        public void OnPointerDown(PointerEventData e)
        {
            // Only the left button counts as a press.
            if (e.button == PointerEventData.InputButton.Left) { _pressed = true; enabled = true; }
        }
        public void OnPointerUp(PointerEventData e) { _pressed = false; enabled = true; }

        void Update() { Tick(Time.unscaledDeltaTime); }

        internal void Tick(float dt)
        {
            if (_wash == null) return;
            bool reduced = GameSettings.ReduceUiMotion;
            float showingAccent = _selected ? 1 : 0;
            // A press outranks hover: 1 when pressed, 0.7 when only hovered.
            float showingLight = _pressed ? 1f : _hover ? 0.7f : 0;
            _selection = reduced ? showingAccent : Mathf.MoveTowards(_selection, showingAccent, dt / 0.12f);
            _light = reduced ? showingLight :
                Mathf.MoveTowards(_light, showingLight, dt / (showingLight > _light ? 0.09f : 0.16f));
            _commit = Mathf.MoveTowards(_commit, 0, dt / 0.12f);
            // Max keeps a zero or negative tuning value from dividing by zero.
            _arrival = reduced ? 0 : Mathf.MoveTowards(_arrival, 0, dt / Mathf.Max(0.001f, UxTuning.BacklogArrivalSec));
            float showingUnderline = _hover ? 1 : 0;
            _underline = reduced ? showingUnderline : UxTuning.Follow(_underline, showingUnderline, dt, UxTuning.BacklogUnderlineSec);

            // A row that is playing but not selected gets a teal wash; otherwise the wash is gold.
            var wash = _playing && !_selected ? new Color(0.56f, 0.73f, 0.72f) : UiTheme.Gold;
            // Example: selected, not playing, no commit gives alpha 0.1; playing adds 0.045, and a
            // commit flash adds up to 0.06 scaled by FlashScale.
            wash.a = _selection * 0.1f + (_playing ? 0.045f : 0) + _commit * 0.06f * GameSettings.FlashScale;
            Ui.SetColor(_wash, wash);
            Ui.SetColor(_hoverShade, new Color(0, 0, 0, _light * 0.65f));
            // With reduced motion the underline alpha follows hover directly; otherwise it follows
            // the light level, so a press brightens it further.
            Ui.SetColor(_hoverUnderline, UiTheme.GoldAt(reduced ? (_hover ? 0.9f : 0) : _light * 0.9f));
            if (_hoverUnderline != null)
            {
                float width = Mathf.Max(1f, _rect.rect.width - 32f);
                var size = new Vector2(width * _underline, 2f);
                if (_hoverUnderline.rectTransform.sizeDelta != size) _hoverUnderline.rectTransform.sizeDelta = size;
                Ui.SetAnchored(_hoverUnderline.rectTransform,
                    new Vector2(16f + (_underlineFromRight ? width * (1f - _underline) : 0), -Mathf.Max(2f, _rect.rect.height - 3f)));
            }
            Ui.SetColor(_outline, UiTheme.GoldAt(_selection * 0.6f));
            var rail = Color.Lerp(UiTheme.Gold, Color.white, _arrival * 0.5f * GameSettings.FlashScale);
            rail.a = Mathf.Max(_selection, _arrival * GameSettings.FlashScale);
            Ui.SetColor(_rail, rail);
            // While an arrival flash runs the rail is full height; otherwise it grows from 30% to
            // 100% of the row height minus 20 as selection rises.
            float railH = Mathf.Max(1f, _rect.rect.height - 20f) * Mathf.Lerp(0.3f, 1f, _arrival > 0 ? 1 : _selection);
            var railSize = new Vector2(3, railH);
            if (_rail.rectTransform.sizeDelta != railSize)
                _rail.rectTransform.sizeDelta = railSize;
            // Update stops only when every level has reached its target, so any new input has to
            // enable the component again.
            if (_selection == showingAccent && _light == showingLight && _commit == 0 && _arrival == 0 && _underline == showingUnderline) enabled = false;
        }

        /// <summary>
        /// When the row leaves the active hierarchy, hover and underline are cleared so it does not
        /// come back hovered; a disable from Tick keeps them.
        /// </summary>
        void OnDisable() { if (!gameObject.activeInHierarchy) { _hover = _pressed = false; _underline = 0; Ui.SetColorAlpha(_hoverUnderline, 0); } }
    }
}
