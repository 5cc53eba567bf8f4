/*
 * Builds and animates the dialogue background: a black base, the current still, an optional
 * outgoing still under it, and darkening overlays, plus a separate tinted filter layer. Draw
 * builds the layer under a root and starts a crossfade when the sprite has changed; ApplyInPlace
 * swaps stills without rebuilding. Animate advances a crossfade phase and a slow zoom drift, and
 * Apply writes both into image alpha and scale. SetFilter and AnimateFilter fade the filter toward
 * on or off, but its images exist only after DrawFilter. Reset forgets all references without
 * destroying any objects.
 */
using QuareTor.Data;
using UnityEngine;
using UnityEngine.UI;
namespace QuareTor.UI
{
    // Still, backdrop enter, and backdrop filter image state.
    internal sealed class DialogueBackdropView
    {
        private Transform _root;
        private Image _img, _prevImg; // prevImg stays under img while it fades out
        private Sprite _current, _prev;
        /// <summary>
        /// _enter runs from 0 to 1 over a crossfade: the old image fades out in the first half and
        /// the new one fades in during the second. _drift runs from 0 to 1 for the zoom.
        /// _prevOpacity is the old image's alpha when it began leaving.
        /// </summary>
        private float _enter = 1f, _drift = 0f, _prevOpacity = 1f;
        private CanvasGroup _filterGroup;
        private Image _wash, _vignette, _glow;
        private string _filterId;
        /// <summary>
        /// _filterT is the filter's current strength; _filterTarget is 0 or 1.
        /// </summary>
        private float _filterT, _filterTarget;
        /// <summary>
        /// Incremented on every Apply that has an image to write.
        /// </summary>
        internal int ApplyCount;
        public bool HasImage { get { return _img != null; } }

        public void Reset()
        {
            _root = null;
            _img = _prevImg = null;
            _current = _prev = null;
            _enter = 1f;
            _drift = 0f;
            _prevOpacity = 1f;
            _filterGroup = null;
            _wash = _vignette = _glow = null;
            _filterId = null;
            _filterT = _filterTarget = 0f;
            ApplyCount = 0;
        }
        public void Draw(Transform root, Sprite background)
        {
            var draw = DialogueLayer.NewFullscreen(root, "DialogueBackdrop", false);
            DialogueLayer.MakeBatch(draw, false);
            _root = draw;
            // Without a sprite only a night backdrop is drawn; crossfade state and image
            // references are left unchanged.
            if (background == null) { Ui.NightBackdrop(draw); return; }
            if (background != _current)
            {
                _prev = _current;
                _current = background;
                // The first still appears at full alpha; later changes start a crossfade from the
                // previous sprite.
                _enter = _prev != null ? 0f : 1f;
                _prevOpacity = 1f;
            }
            Ui.Panel(draw, Color.black, 0f, 0f, 1280f, 720f, false).gameObject.name = "BackdropBlack";
            // On a redraw during a fade, the outgoing sprite is rebuilt under the new one so the
            // fade carries on.
            _prevImg = null;
            if (_prev != null)
            {
                _prevImg = Ui.Panel(draw, Color.white, 0f, 0f, 1280f, 720f, false);
                _prevImg.sprite = _prev;
                ImageCacheBudget.KeepAlive(_prevImg.gameObject, _prev);
            } // outgoing under the entering frame so it fades out, not snaps away
            _img = Ui.Panel(draw, Color.white, 0f, 0f, 1280f, 720f, false);
            _img.sprite = background;
            ImageCacheBudget.KeepAlive(_img.gameObject, background);
            Apply();
            // Drawn after the stills, so the curtain and the top and bottom dark bands cover them.
            Ui.Curtain(draw, 0.18f, false);
            Ui.Fade(draw, new Color(0f, 0f, 0f, 0.26f), 0f, 0f, 1280f, 220f, true);
            Ui.Fade(draw, new Color(0f, 0f, 0f, 0.3f), 0f, 500f, 1280f, 220f, false);
        }
        // Backdrop cut in place: the new frame enters and the old image exits,
        // with at most two images alive.
        public void ApplyInPlace(Sprite next)
        {
            if (_img == null || _root == null) return;
            if (next == null || next == _current) return;
            // While _enter is below 0.5 the new image's alpha is still 0, because it rises only in
            // the second half, so swapping its sprite does not show.
            if (_enter < 0.5f && _prevImg != null)
            {
                // Mid-entrance: retarget the entering image; the outgoing image
                // and captured opacity stay valid, so only this image fades in.
                _current = next;
                _img.sprite = next;
                ImageCacheBudget.KeepAlive(_img.gameObject, next);
                return;
            }
            // The leaving image fades from whatever alpha it has now, so a cut during an entrance
            // does not pop.
            _prevOpacity = _img.color.a;
            _prev = _current;
            _current = next;
            _enter = 0f;
            _drift = 0f;
            // A clip may cut again before this new image finishes entering; never
            // destroy that image, and never keep more than one retired image.
            ReleasePreviousImage();
            _prevImg = _img;
            _img = Ui.Panel(_root, Color.white, 0f, 0f, 1280f, 720f, false);
            _img.sprite = next;
            ImageCacheBudget.KeepAlive(_img.gameObject, next);
            // Placed directly above the outgoing image, which keeps it under the overlays drawn
            // later.
            _img.transform.SetSiblingIndex(_prevImg.transform.GetSiblingIndex() + 1);
            Apply();
        }
        public void Animate(float dt)
        {
            bool entering = _enter < 1f;
            bool drifting = _drift < 1f && UxTuning.StillDriftAmount > 0.0001f;
            if (!entering && !drifting) return;
            if (entering)
            {
                // The full 0-to-1 run takes twice BackdropFadeSec, so each half lasts
                // BackdropFadeSec; the 0.01 floor avoids dividing by zero.
                _enter = Mathf.MoveTowards(_enter, 1f, dt / (2f * Mathf.Max(0.01f, UxTuning.BackdropFadeSec)));
                // Once the entrance completes, the outgoing image is destroyed and its sprite is
                // forgotten.
                if (_enter >= 1f) { _prev = null; ReleasePreviousImage(); }
            }
            if (drifting)
                _drift = Mathf.MoveTowards(_drift, 1f, dt / Mathf.Max(0.1f, UxTuning.StillDriftSec));
            Apply();
        }
        // Backdrop cut retires at most this one departing frame; never more.
        private void ReleasePreviousImage()
        {
            if (_prevImg == null) return;
            // In play mode Destroy is deferred to the end of the frame; outside play mode the
            // object is destroyed immediately.
            if (Application.isPlaying) Object.Destroy(_prevImg.gameObject);
            else Object.DestroyImmediate(_prevImg.gameObject); // edit mode
            _prevImg = null;
        }
        private void Apply()
        {
            if (_img == null) return;
            ApplyCount++;
            // At _enter 0.75, the new image gets EaseInOutCubic(0.5) = 0.5 alpha; the old image is
            // already at 0 because _enter * 2 ≥ 1.
            float a = Easing.EaseInOutCubic(Mathf.Clamp01(_enter * 2f - 1f));
            if (_prevImg != null)
            {
                float prevAlpha = _prevOpacity * (1f - Easing.EaseInOutCubic(Mathf.Clamp01(_enter * 2f)));
                Ui.SetColor(_prevImg, new Color(1f, 1f, 1f, prevAlpha));
            }
            Ui.SetColor(_img, new Color(1f, 1f, 1f, a));
            // Scale eases out from 1 to 1 + StillDriftAmount; with an amount of 0.04 at drift 0.5,
            // 1 - 0.25 = 0.75 gives a scale of 1.03.
            float scale = 1f + UxTuning.StillDriftAmount * (1f - Mathf.Pow(1f - _drift, 2f));
            Ui.SetScale(_img.rectTransform, new Vector3(scale, scale, 1f));
        }
        public void DrawFilter(Transform root)
        {
            _filterGroup = null;
            _wash = _vignette = _glow = null;
            // When the filter is fully off and stays off, no layer is built and the cleared
            // references make ApplyFilter do nothing.
            if (_filterT <= 0.001f && _filterTarget <= 0f) return;
            if (string.IsNullOrEmpty(_filterId)) return; // untinted "filter off"
            var draw = DialogueLayer.NewFullscreen(root, "DialogueBgFilter", true);
            _filterGroup = draw.GetComponent<CanvasGroup>();
            _filterGroup.blocksRaycasts = false;
            _wash = Ui.Panel(draw, BackdropFilter.Wash(_filterId), 0f, 0f, 1280f, 720f, false);
            _vignette = Ui.Panel(draw, BackdropFilter.Vignette(_filterId), 0f, 0f, 1280f, 720f, false);
            _vignette.sprite = UiSprites.Vignette();
            _glow = Ui.Glow(draw, BackdropFilter.Glow(_filterId), 640f, 300f, 920f, 520f, true);
            ApplyFilter();
        }
        public void SetFilter(string id, bool snap)
        {
            // An empty id keeps the previous tint so a fade-out keeps its colours; the id is
            // cleared only once the filter is fully off.
            if (!string.IsNullOrEmpty(id)) _filterId = id;
            _filterTarget = string.IsNullOrEmpty(id) ? 0f : 1f;
            if (snap || GameSettings.ReduceUiMotion)
            {
                _filterT = _filterTarget;
                if (_filterTarget <= 0f) _filterId = null;
            }
            ApplyFilter();
        }
        public void AnimateFilter(float dt, bool snap)
        {
            if (snap) _filterT = _filterTarget;
            else _filterT = Mathf.MoveTowards(_filterT, _filterTarget, dt / Mathf.Max(0.05f, UxTuning.BackdropFilterSec));
            if (_filterT <= 0f && _filterTarget <= 0f) _filterId = null;
            ApplyFilter();
        }
        private void ApplyFilter()
        {
            if (_filterGroup == null) return;
            // Group alpha carries the fade, while the colours are rewritten from the id on each
            // call.
            Ui.SetAlpha(_filterGroup, Mathf.Clamp01(_filterT));
            if (string.IsNullOrEmpty(_filterId)) return;
            if (_wash != null) _wash.color = BackdropFilter.Wash(_filterId);
            if (_vignette != null) _vignette.color = BackdropFilter.Vignette(_filterId);
            if (_glow != null) _glow.color = BackdropFilter.Glow(_filterId);
        }
    }
}
