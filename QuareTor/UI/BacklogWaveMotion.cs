/*
 * Animates a row of thin bars as a wave indicator. A blend amount eases toward 1 while playing and
 * toward 0 when stopped. Each bar's target height mixes its fixed idle height (6, 9, 12, …) with a
 * sine-driven height between 5 and 15, and the bar follows that target. The component disables
 * itself once stopped and settled, and at once under reduced motion or outside play mode, so
 * Update runs only while something moves. Init must run before any other call.
 */
using UnityEngine;
using UnityEngine.UI;
namespace QuareTor.UI
{
    internal sealed class BacklogWaveMotion : MonoBehaviour
    {
        private RectTransform[] _bars;
        private bool _playing;
        private float _amount;
        internal void Init(RectTransform[] bars) { _bars = bars; ResetTo(false); }
        internal void ResetTo(bool playing)
        {
            _playing = playing; _amount = 0f;
            // Paints idle heights right away; the component stays enabled only when playing with
            // motion allowed.
            for (int i = 0; i < _bars.Length; i++) Paint(i, 6 + i * 3);
            enabled = playing && !GameSettings.ReduceUiMotion;
        }
        internal void SetPlaying(bool playing)
        {
            // Returns early only when nothing would change: the state is the same, the component
            // is not left enabled under reduced motion, and if playing it is already animating or
            // motion is reduced. Otherwise it enables itself and ticks once so the change shows
            // this frame.
            if (_playing == playing && (!GameSettings.ReduceUiMotion || !enabled) && (!playing || GameSettings.ReduceUiMotion || enabled)) return;
            _playing = playing; enabled = true; Tick(0f, Time.unscaledTime);
        }
        private void Update() => Tick(Time.unscaledDeltaTime, Time.unscaledTime);
        internal void Tick(float dt, float now)
        {
            bool instant = GameSettings.ReduceUiMotion || !Application.isPlaying;
            _amount = instant ? 0f
                : UxTuning.Follow(_amount, _playing ? 1f : 0f, dt, UxTuning.BacklogWaveBlendSec);
            bool quiescent = true;
            for (int i = 0; i < _bars.Length; i++)
            {
                float idle = 6 + i * 3;
                // The phase shifts 1.9 rad per bar, so neighbouring bars ripple rather than pulse
                // together.
                float active = 5f + 10f * (0.5f + 0.5f * Mathf.Sin(now * 9f + i * 1.9f));
                float want = Mathf.Lerp(idle, active, _amount);
                float h = instant ? idle
                    : UxTuning.Follow(_bars[i].sizeDelta.y, want, dt, UxTuning.BacklogWaveFollowSec);
                Paint(i, h);
                if (h != idle) quiescent = false;
            }
            // The component switches off right after snapping bars to idle, or once a stopped wave
            // has fully settled.
            if (instant || !_playing && _amount == 0f && quiescent) enabled = false;
        }
        private void Paint(int i, float height)
        {
            Vector2 size = new Vector2(2f, height);
            if (_bars[i].sizeDelta != size) _bars[i].sizeDelta = size;
            // Bars sit 4 units apart starting at x = 12; the centre is raised by half the height,
            // so each bar grows upward from y = -22.
            Ui.SetAnchored(_bars[i], new Vector2(12 + i * 4, -22f + height / 2f));
        }
    }
}
