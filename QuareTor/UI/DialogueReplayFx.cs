/*
 * The first pulse on a button adds a small triangle mark to it; every pulse then fades that mark
 * out over 0.24 seconds of unscaled time. Pulse creates or reuses the component, resets the timer
 * and applies the first frame at once. Update then drives Tick each frame until the fade ends and
 * the component disables itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    // A triangular marker on a response button flashes once when that response is replayed.
    internal sealed class DialogueReplayFx : MonoBehaviour
    {
        private Image _mark;
        private float _elapsed;

        internal static void Pulse(RectTransform button)
        {
            if (button == null)
            {
                return;
            }
            DialogueReplayFx fx = button.GetComponent<DialogueReplayFx>();
            if (fx == null)
            {
                fx = button.gameObject.AddComponent<DialogueReplayFx>();
                fx._mark = Ui.Panel(button, UiTheme.ButtonFocusRim,
                    6f, (button.rect.height - 10f) * 0.5f,
                    8f, 10f, false);
                fx._mark.sprite = UiSprites.Triangle();
                fx._mark.name = "ReplayResponse";
            }
            fx._elapsed = 0f;
            fx.enabled = true;
            fx.Tick(0f);
        }

        private void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        internal void Tick(float dt)
        {
            _elapsed += dt;
            // For example, after 0.12 seconds t is 0.5, so alpha is half of FlashScale.
            float t = Mathf.Clamp01(_elapsed / 0.24f);
            Ui.SetColorAlpha(_mark, (1f - t) * GameSettings.FlashScale);
            if (t >= 1f)
            {
                enabled = false;
            }
        }
    }
}
