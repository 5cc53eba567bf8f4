/*
 * When Set swaps a label's text, the new text fades in from 20% of the label's own alpha, and the
 * component is added to the label on first use. Set records the label's alpha only when no swap is
 * running, so a swap started mid-fade restores the true alpha rather than a faded one. A quiet
 * swap, reduced motion or edit mode finishes any running fade at once and then changes the text
 * without animating.
 */
using TMPro;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// ラベルの文言の差し替えを、新しい文言を薄くから浮かび上がらせて見せる。
    /// </summary>
    public sealed class DialogueTextFx : MonoBehaviour
    {
        const float SwapSec = 0.12f;
        TMP_Text _label;
        float _t = 1f;
        // The label's own alpha, restored when the swap settles.
        float _alpha = 1f;

        /// <summary>文言を替える。quiet なら動かさずにそのまま替える。同じ文言なら何もしない。</summary>
        public static void Set(TMP_Text label, string text, bool quiet)
        {
            if (label == null || label.text == text) return;
            DialogueTextFx fx = label.GetComponent<DialogueTextFx>();
            if (quiet || GameSettings.ReduceUiMotion || !Application.isPlaying)
            {
                if (fx != null && fx.enabled) fx.Tick(SwapSec);
                label.text = text;
                return;
            }
            if (fx == null)
            {
                fx = label.gameObject.AddComponent<DialogueTextFx>();
                fx._label = label;
            }
            if (fx._t >= 1f) fx._alpha = label.color.a;
            label.text = text;
            fx._t = 0f;
            fx.enabled = true;
            fx.Tick(0f);
        }

        void Update() => Tick(Time.unscaledDeltaTime);

        /// <summary>dt 秒ぶん進める。済めば元の透明度に戻して止まる。</summary>
        public void Tick(float dt)
        {
            if (_label == null) { enabled = false; return; }
            _t = Mathf.Min(1f, _t + dt / SwapSec);
            // When _t is 0 the alpha is 0.2 of the saved alpha, and when _t is 1 the saved alpha
            // is fully restored.
            Ui.SetColorAlpha(_label, _alpha * (0.2f + 0.8f * _t));
            if (_t >= 1f) enabled = false;
        }
    }
}
