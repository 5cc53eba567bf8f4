/*
 * Pulses a button's UiButtonHoverFx once; a null button or one without the component is skipped.
 */
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>選んだ、あるいはフォーカスの戻ったボタンを一度光らせる。</summary>
    public static class UiReturnHighlight
    {
        public static void Play(Button button)
        {
            if (button != null) button.GetComponent<UiButtonHoverFx>()?.Pulse();
        }
    }
}
