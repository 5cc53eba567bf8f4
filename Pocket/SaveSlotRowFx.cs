/*
 * Animates one save-slot row: its shade, action background, accent outline, hover zoom, thumbnail
 * crossfade, post-save badge with check mark, and a dimming overlay. Init must run first. The
 * public setters only record target state and set enabled = true. Update then calls Tick, which
 * eases each value toward its target on unscaled time and turns the component off once nothing is
 * still moving, so per-frame work stops until the next setter call. Outside play mode, or with
 * reduced UI motion, values jump straight to their targets.
 */
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>Sole per-frame owner of one persistent save-card selection surface.</summary>
    internal sealed class SaveSlotRowFx : MonoBehaviour
    {
        private Image _shade, _action, _outline, _thumb, _old;
        private RectTransform _zoom;
        private TMP_Text _empty, _badge;
        private bool _hover;
        private bool _pressed, _selected, _crossfading, _thumbnailBound;
        /// <summary>
        /// _level is the shared 0..1 highlight intensity behind the shade, action colour and
        /// outline; _thumbAt is when the current thumbnail crossfade started.
        /// </summary>
        private float _level, _zoomAmount, _thumbAt;
        private string _badgeText;
        private Image _checkA, _checkB;
        private TMP_Text _returnBadge;
        private Image _contextShade;
        /// <summary>
        /// The Known flags make the first SetAvailable or SetContextDimmed call after a reset jump
        /// to its value instead of fading from a stale one.
        /// </summary>
        private bool _available = true, _dimmed, _contextKnown, _availabilityKnown;
        /// <summary>
        /// The -999 defaults put now - _savedAt and now - _commitAt far outside the badge and
        /// commit windows, so nothing flashes before a real save or commit.
        /// </summary>
        private float _savedAt = -999,
            _commitAt = -999,
            _dim,
            _availability = 1f;
        private Color _accent = UiTheme.Gold;
        internal Sprite Thumbnail => _thumb != null ? _thumb.sprite : null;
        private Color AccentAt(float alpha) => new Color(_accent.r, _accent.g, _accent.b, alpha);

        /// <summary>
        /// Changes only the hue and keeps each part's current alpha, so an outline or check mark
        /// that is mid-fade continues from the same opacity.
        /// </summary>
        internal void SetAccent(Color accent)
        {
            if (_accent == accent)
                return;
            _accent = accent;
            Ui.SetColor(_outline, AccentAt(_outline.color.a));
            Ui.SetColor(_checkA, AccentAt(_checkA.color.a));
            Ui.SetColor(_checkB, AccentAt(_checkB.color.a));
        }

        public void Init(
            Image shade,
            Image action,
            Image outline,
            RectTransform zoom,
            Image thumb,
            Image old,
            TMP_Text empty,
            TMP_Text badge
        )
        {
            _shade = shade;
            _action = action;
            _outline = outline;
            _zoom = zoom;
            _thumb = thumb;
            _old = old;
            _empty = empty;
            _badge = badge;
            // Two thin accent bars, rotated opposite ways, form a check mark; they stay hidden
            // until a save flash.
            _checkA = Ui.Panel(transform, UiTheme.Gold, 134, 49, 6, 2, false);
            _checkB = Ui.Panel(transform, UiTheme.Gold, 138, 51, 11, 2, false);
            _checkA.rectTransform.localEulerAngles = new Vector3(0, 0, -40);
            _checkB.rectTransform.localEulerAngles = new Vector3(0, 0, 45);
            _checkA.gameObject.SetActive(false);
            _checkB.gameObject.SetActive(false);
            // The copy shows the stored badge text fading back in while the original badge shows
            // the flash text.
            _returnBadge = Instantiate(_badge, _badge.transform.parent);
            _returnBadge.name = "SlotReturningBadge";
            _returnBadge.gameObject.SetActive(false);
            // Stretched over the whole row; Tick sets its alpha from _dim.
            _contextShade = Ui.Panel(transform, Color.clear, 0, 0, 1004, 70, false);
            _contextShade.name = "SlotContextShade";
            _contextShade.rectTransform.anchorMin = Vector2.zero;
            _contextShade.rectTransform.anchorMax = Vector2.one;
            _contextShade.rectTransform.offsetMin = _contextShade.rectTransform.offsetMax =
                Vector2.zero;
        }

        /// <summary>
        /// After a reset the first call jumps to the value and later calls fade. Making the row
        /// unavailable also clears hover and press, so the highlight target falls to 0.
        /// </summary>
        public void SetAvailable(bool available)
        {
            _available = available;
            if (!_availabilityKnown)
            {
                _availability = available ? 1 : 0;
                _availabilityKnown = true;
            }
            if (!available)
                _hover = _pressed = false;
            enabled = true;
        }

        public void SetContextDimmed(bool dimmed)
        {
            // Unity UI draws later siblings on top, so the shade is kept last to cover every other
            // child.
            if (_contextShade.transform.GetSiblingIndex() != transform.childCount - 1)
                _contextShade.transform.SetAsLastSibling();
            _dimmed = dimmed;
            if (!_contextKnown)
            {
                _dim = dimmed ? 1 : 0;
                _contextKnown = true;
            }
            enabled = true;
            // A zero-dt Tick applies colours now without advancing any easing.
            Tick(Time.unscaledTime, 0);
        }

        /// <summary>
        /// Returns a reused row to a blank state: clearing the Known flags makes the next
        /// availability and dim calls snap, and both thumbnail images are released and the empty
        /// placeholder shown.
        /// </summary>
        internal void ResetSlot()
        {
            _hover = _pressed = _selected = _crossfading = _thumbnailBound = false;
            _savedAt = _commitAt = -999;
            _level = _zoomAmount = 0;
            _dimmed = _contextKnown = _availabilityKnown = false;
            _dim = 0;
            _availability = 1;
            Ui.SetColorAlpha(_contextShade, 0);
            Lease(_old, null);
            Lease(_thumb, null);
            _old.color = _thumb.color = Color.clear;
            _empty.gameObject.SetActive(true);
        }

        public void Select(bool selected)
        {
            _selected = selected;
            enabled = true;
        }

        public void Commit()
        {
            _commitAt = Time.unscaledTime;
            enabled = true;
        }

        public void Badge(string text, float savedAt)
        {
            _badgeText = text;
            _savedAt = savedAt;
            enabled = true;
            Tick(Time.unscaledTime, 0);
        }

        /// <summary>
        /// Crossfades only when a thumbnail was already bound and shown, motion is allowed and the
        /// new sprite is not null. The old sprite moves to _old at full opacity and the new one
        /// starts clear for Tick to fade in. In any other case the sprite is swapped directly. A
        /// repeat of the same sprite still marks the row as bound.
        /// </summary>
        public void SetThumbnail(Sprite sprite)
        {
            bool replace =
                _thumbnailBound
                && _thumb.sprite != null
                && Application.isPlaying
                && !GameSettings.ReduceUiMotion
                && sprite != null;
            _thumbnailBound = true;
            if (_thumb.sprite == sprite)
                return;
            Lease(_old, replace ? _thumb.sprite : null);
            Lease(_thumb, sprite);
            _empty.gameObject.SetActive(sprite == null);
            _crossfading = replace;
            _thumbAt = Time.unscaledTime;
            _old.color = replace ? Color.white : Color.clear;
            _thumb.color = sprite == null || replace ? Color.clear : Color.white;
            enabled = true;
        }

        /// <summary>
        /// Passing null releases the image's cached sprite.
        /// </summary>
        private static void Lease(Image image, Sprite sprite)
        {
            ImageCacheBudget.KeepAlive(image.gameObject, sprite);
            SaveThumbnailRepository.BindSprite(image, sprite);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Hover only counts when the input profile reports hover support.
            _hover = UiInputProfile.HasHover;
            enabled = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            _hover = _pressed = false;
            enabled = true;
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
                Press(true);
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
                Press(false);
        }

        internal void Press(bool value)
        {
            _pressed = value;
            enabled = true;
        }

        /// <summary>
        /// With trackHover off, a pointer exit only releases the press and leaves hover untouched;
        /// the last callback clears both hover and press.
        /// </summary>
        internal void AttachInput(GameObject target, bool trackHover)
        {
            UiPointerRelay.Attach(
                target,
                this,
                e =>
                {
                    if (trackHover)
                        OnPointerEnter(e);
                },
                e =>
                {
                    if (trackHover)
                        OnPointerExit(e);
                    else
                        Press(false);
                },
                OnPointerDown,
                OnPointerUp,
                () => OnPointerExit(null)
            );
        }

        private void Update() => Tick(Time.unscaledTime, Time.unscaledDeltaTime);

        internal void Tick(float now, float dt)
        {
            // Does nothing until Init has supplied the images.
            if (_shade == null)
                return;
            bool immediate = !Application.isPlaying || GameSettings.ReduceUiMotion;
            float dimTarget = _dimmed ? 1 : 0,
                availableTarget = _available ? 1 : 0;
            // A full 0-to-1 fade takes SlotContextFadeSec; the 0.001 floor stops a zero setting
            // from dividing by zero.
            float step = dt / Mathf.Max(0.001f, UxTuning.SlotContextFadeSec);
            _dim = immediate ? dimTarget : Mathf.MoveTowards(_dim, dimTarget, step);
            _availability = immediate
                ? availableTarget
                : Mathf.MoveTowards(_availability, availableTarget, step);
            Ui.SetColorAlpha(_contextShade, _dim * 0.22f);
            // Priority order: unavailable gives 0, pressed or within 0.1 s of Commit gives 1, then
            // hover 0.7, then selected 0.22. A hovered and selected row gets 0.7.
            float target = !_available ? 0
                : _pressed || now - _commitAt < 0.1f ? 1
                : _hover ? 0.7f
                : _selected ? 0.22f
                : 0;
            // Moves at 10 units per second, so a full swing takes 0.1 s.
            _level = !Application.isPlaying || GameSettings.ReduceUiMotion
                ? target
                : Mathf.MoveTowards(_level, target, dt / 0.1f);
            // Availability blends from a flat 0.2 alpha to level × 0.64; at availability 0.5 and
            // level 0 the alpha is 0.1.
            Ui.SetColor(
                _shade,
                new Color(0, 0, 0, Mathf.Lerp(0.2f, _level * 0.64f, _availability))
            );
            Ui.SetColor(
                _action,
                Color.Lerp(UiTheme.ButtonBg, new Color(0.1f, 0.075f, 0.12f), _level)
            );
            Ui.SetColor(_outline, AccentAt(_availability * _level * 0.65f));
            // Hover scales the row up to 2% at 0.2 per second, taking about 0.1 s.
            float zoomTarget =
                _available && _hover && !GameSettings.ReduceUiMotion ? 0.02f : 0;
            _zoomAmount = !Application.isPlaying || GameSettings.ReduceUiMotion
                ? zoomTarget
                : Mathf.MoveTowards(_zoomAmount, zoomTarget, dt * 0.2f);
            Ui.SetScale(_zoom, Vector3.one * (1 + _zoomAmount));
            // The flash window is the 1.4 s after the time passed to Badge. fade stays 0 until
            // 1.15 s and then rises to 1 at 1.4 s; at age 1.275 it is 0.5.
            float age = now - _savedAt;
            bool visible = age >= 0 && age < 1.4f;
            float fade = visible ? Mathf.Clamp01((age - 1.15f) / 0.25f) : 1;
            // While the window is open the badge shows the fixed literal, and the stored text
            // otherwise.
            string text = visible ? "保存しました" : _badgeText;
            if (_badge.text != text)
                _badge.text = text;
            var rt = _badge.rectTransform;
            // s is a smoothstep of fade that slides the badge from x 154, width 106, to x 134,
            // width 126; reduced motion jumps between the two.
            float s = GameSettings.ReduceUiMotion ? (visible ? 0 : 1) : fade * fade * (3 - 2 * fade);
            Ui.SetAnchored(rt, new Vector2(Mathf.Lerp(154f, 134f, s), -40));
            Vector2 size = new Vector2(Mathf.Lerp(106f, 126f, s), 22);
            if (rt.sizeDelta != size)
                rt.sizeDelta = size;
            // In the last 0.25 s the main badge fades out as the return badge fades in, so the two
            // texts crossfade.
            Ui.SetColorAlpha(_badge, visible ? 1 - fade : 1);
            bool moved = visible && fade > 0 && !string.IsNullOrEmpty(_badgeText);
            if (_returnBadge.gameObject.activeSelf != moved)
                _returnBadge.gameObject.SetActive(moved);
            if (_returnBadge.text != _badgeText)
                _returnBadge.text = _badgeText;
            Ui.SetColorAlpha(_returnBadge, moved ? fade : 0);
            _checkA.gameObject.SetActive(visible);
            _checkB.gameObject.SetActive(visible);
            bool snap = GameSettings.ReduceUiMotion || !Application.isPlaying;
            // The first check stroke grows over 0.07 s; the second starts at 0.055 s and grows
            // over 0.1 s.
            var checkA = new Vector2(6 * (snap ? 1 : Mathf.Clamp01(age / 0.07f)), 2);
            var checkB = new Vector2(11 * (snap ? 1 : Mathf.Clamp01((age - 0.055f) / 0.1f)), 2);
            if (_checkA.rectTransform.sizeDelta != checkA)
                _checkA.rectTransform.sizeDelta = checkA;
            if (_checkB.rectTransform.sizeDelta != checkB)
                _checkB.rectTransform.sizeDelta = checkB;
            // The check mark fades out together with the badge.
            Ui.SetColor(_checkA, AccentAt(_badge.alpha));
            Ui.SetColor(_checkB, AccentAt(_badge.alpha));
            // During the first 0.48 s the outline pulses along a sine curve that peaks at 0.24 s
            // at 0.65 × FlashScale. Max keeps the pulse from dimming a stronger highlight.
            if (visible && age < 0.48f)
                Ui.SetColor(
                    _outline,
                    AccentAt(
                        Mathf.Max(
                            _outline.color.a,
                            Mathf.Sin((age / 0.48f) * Mathf.PI) * 0.65f
                                * GameSettings.FlashScale
                        )
                    )
                );
            // The new thumbnail reaches full alpha after 0.18 s, and only then is the old sprite
            // released.
            if (_crossfading)
            {
                float fadeMix = GameSettings.ReduceUiMotion
                    ? 1
                    : Mathf.Clamp01((now - _thumbAt) / 0.18f);
                _thumb.color = new Color(1, 1, 1, fadeMix);
                if (fadeMix >= 1)
                {
                    Lease(_old, null);
                    _old.color = Color.clear;
                    _crossfading = false;
                }
            }
            // Stays enabled while any value is short of its target, the badge window is open or a
            // crossfade runs. The 0.11 s commit margin makes sure a frame past the 0.1 s window
            // runs, where the target drops and the level starts to fall.
            enabled = _dim != dimTarget || _availability != availableTarget
                || Mathf.Abs(_level - target) > 0.001f
                || Mathf.Abs(_zoomAmount - zoomTarget) > 0.0001f
                || visible || _crossfading || now - _commitAt < 0.11f;
        }
    }
}
