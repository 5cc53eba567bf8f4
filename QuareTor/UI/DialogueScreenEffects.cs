using UnityEngine;
using UnityEngine.UI;
namespace QuareTor.UI
{
    /// <summary>
    /// 画面の揺れと白い閃光。揺れは Root をずらし、終われば元の位置へ戻す。
    /// </summary>
    internal sealed class DialogueScreenEffects
    {
        const float ShakeSec = 0.4f;
        const float ShakePx = 14f;
        const float FlashSec = 0.32f;

        private RectTransform _root;
        private Vector2 _home;
        private float _shakeT = ShakeSec, _shakeAmp, _shakeSide;
        private float _flashT = FlashSec;

        internal Image Flash { get; set; }

        /// <summary>A new root ends any shake left on the old one.</summary>
        internal RectTransform Root
        {
            set
            {
                if (_root == value) return;
                EndShake();
                _root = value;
            }
        }

        /// <summary>
        /// The first swing goes away from the side hit: toward the opponent's side for the player,
        /// the other way for the opponent.
        /// </summary>
        internal void StartShake(bool opponentSide, float amp)
        {
            if (_root == null || GameSettings.ReduceUiMotion) return;
            if (_shakeT >= ShakeSec) _home = _root.anchoredPosition;
            _shakeT = 0f;
            _shakeAmp = amp;
            _shakeSide = opponentSide ? -1f : 1f;
        }

        internal void AnimateShake(float dt)
        {
            if (_shakeT >= ShakeSec || _root == null) return;
            _shakeT += dt;
            if (_shakeT >= ShakeSec)
            {
                _root.anchoredPosition = _home;
                return;
            }
            // A decaying swing of about 18 Hz with a smaller vertical bob.
            float decay = 1f - _shakeT / ShakeSec;
            float px = ShakePx * _shakeAmp * decay * decay;
            float phase = _shakeT * 18f * 2f * Mathf.PI;
            _root.anchoredPosition = _home + new Vector2(_shakeSide * px * Mathf.Sin(phase), px * 0.35f * Mathf.Cos(phase * 1.3f));
        }

        void EndShake()
        {
            if (_shakeT < ShakeSec && _root != null) _root.anchoredPosition = _home;
            _shakeT = ShakeSec;
        }

        internal void StartFlash()
        {
            _flashT = 0f;
            AnimateFlash(0f);
        }

        internal void AnimateFlash(float dt)
        {
            _flashT = Mathf.Min(FlashSec, _flashT + dt);
            if (Flash == null) return;
            float alpha = FlashAlphaAt(_flashT) * GameSettings.FlashScale;
            Flash.enabled = alpha > 0f;
            Color c = Flash.color;
            c.a = alpha;
            Flash.color = c;
        }

        /// <summary>Alpha t seconds after the flash began: a bright start easing out to 0.</summary>
        internal static float FlashAlphaAt(float t)
        {
            if (t < 0f || t >= FlashSec) return 0f;
            float k = 1f - t / FlashSec;
            return 0.85f * k * k;
        }

        internal void Reset()
        {
            EndShake();
            _root = null;
            _flashT = FlashSec;
            Flash = null;
        }
    }
}
