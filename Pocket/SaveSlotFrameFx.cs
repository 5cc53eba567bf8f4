/*
 * Fades a save-slot frame's rim between a green save colour and the theme's gold load colour, and
 * reports the matching 0–1 saving blend through AccentChanged. Init sets both ends at once and
 * leaves the component disabled. SetMode starts a fade that Update advances with unscaled time,
 * and Tick disables the component when the fade ends.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>セーブ枠の縁の色を、保存と読込の切替えに合わせて滑らかに変える。</summary>
    internal sealed class SaveSlotFrameFx : MonoBehaviour
    {
        internal const float Duration = 0.24f;
        Image _rim;
        Color _from;
        Color _to;
        float _elapsed;
        float _blendFrom;
        float _blendTo;
        internal Action<float> AccentChanged;

        internal float SavingBlend { get; private set; }

        internal static Color ModeColor(bool saving)
        {
            return saving
                ? new Color(0.34f, 0.78f, 0.53f, UiTheme.GoldRim.a)
                : UiTheme.GoldRim;
        }

        internal void Init(Image rim, bool saving)
        {
            _rim = rim;
            _from = _to = ModeColor(saving);
            SavingBlend = _blendFrom = _blendTo = saving ? 1f : 0f;
            Ui.SetColor(_rim, _to);
            enabled = false;
        }

        internal void SetMode(bool saving)
        {
            var target = ModeColor(saving);
            // A repeated call for the current target returns early, so the fade is not restarted.
            if (_to == target)
                return;
            // The fade starts from the colour on screen, so a reversal in mid-fade has no jump.
            _from = _rim.color;
            _to = target;
            _elapsed = 0f;
            _blendFrom = SavingBlend;
            _blendTo = saving ? 1f : 0f;
            enabled = true;
            // Outside play mode, or with reduced motion, the fade finishes in this call.
            if (!Application.isPlaying || GameSettings.ReduceUiMotion)
                Tick(Duration);
        }

        void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        internal void Tick(float dt)
        {
            _elapsed += dt;
            var progress = GameSettings.ReduceUiMotion ? 1f : Mathf.Clamp01(_elapsed / Duration);
            // Smoothstep easing: progress 0.25 gives 0.0625 × 2.5 = 0.15625, and progress 0.5
            // gives 0.5.
            var eased = progress * progress * (3f - 2f * progress);
            Ui.SetColor(_rim, Color.Lerp(_from, _to, eased));
            SavingBlend = Mathf.Lerp(_blendFrom, _blendTo, eased);
            AccentChanged?.Invoke(SavingBlend);
            if (progress >= 1f)
                enabled = false;
        }
    }
}
