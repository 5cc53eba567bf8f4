/*
 * Cross-fades a label when its text changes. A hidden clone of the label keeps the previous text
 * and fades out while the label fades from partial to full alpha. Set adds the clone and this
 * component once per label, and while the component is enabled, Update drives Tick until Finish
 * restores full alpha and disables it.
 */
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    internal sealed class SlotInfoFade : MonoBehaviour
    {
        private TMP_Text _text;
        private TMP_Text _old;
        private float _elapsed;
        private float _alpha;

        internal static void Set(TMP_Text text, string next, bool animate)
        {
            SlotInfoFade fade = text.GetComponent<SlotInfoFade>();
            // Without animation, outside play mode or with reduced motion, the text is set
            // directly and any running fade ends at once.
            if (!animate || !Application.isPlaying || GameSettings.ReduceUiMotion)
            {
                if (text.text != next) text.text = next;
                if (fade != null) fade.Finish();
                return;
            }
            if (text.text == next) return;
            if (fade == null)
            {
                var old = Instantiate(text, text.transform.parent);
                old.name = "PreviousSlotInfo";
                old.raycastTarget = false;
                old.gameObject.SetActive(false);
                fade = text.gameObject.AddComponent<SlotInfoFade>();
                fade._text = text;
                fade._old = old;
                fade._alpha = text.alpha;
                fade.enabled = false;
            }
            // Only an idle fade copies the outgoing text and restarts the clock. A change during a
            // fade keeps the current ghost and elapsed time.
            if (!fade.enabled)
            {
                fade._old.text = text.text;
                fade._old.fontSize = text.fontSize;
                fade._old.color = text.color;
                fade._old.gameObject.SetActive(!string.IsNullOrEmpty(text.text));
                fade._elapsed = 0f;
            }
            text.text = next;
            fade.enabled = true;
            // Tick(0) applies the starting alphas right away, so the new text never shows a frame
            // at full alpha.
            fade.Tick(0f);
        }

        private void Update() { Tick(Time.unscaledDeltaTime); }

        internal void Tick(float dt)
        {
            if (_text == null) return;
            _elapsed += Mathf.Max(0f, dt);
            // Linear in time. At k = 0.5, the new text is at 0.825 of _alpha and the old text at
            // 0.175.
            float k = GameSettings.ReduceUiMotion
                ? 1f
                : Mathf.Clamp01(_elapsed / Mathf.Max(0.001f, UxTuning.SlotInfoFadeSec));
            Ui.SetColorAlpha(_text, _alpha * Mathf.Lerp(0.65f, 1f, k));
            Ui.SetColorAlpha(_old, _alpha * 0.35f * (1f - k));
            if (k >= 1f) Finish();
        }

        private void Finish()
        {
            Ui.SetColorAlpha(_text, _alpha);
            if (_old != null)
            {
                _old.text = "";
                _old.gameObject.SetActive(false);
            }
            enabled = false;
        }

        private void OnDisable()
        {
            // Deactivating the object stops Update, so the fade is completed here rather than left
            // part-faded.
            if (!gameObject.activeInHierarchy && _text != null)
                Finish();
        }
    }
}
