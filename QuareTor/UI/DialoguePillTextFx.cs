/*
 * Grows a pill button's label slightly while the pointer hovers the button and the button is
 * interactable. Create attaches the component and finds the label. Pointer events set the hover
 * flag, and Update eases a grow factor toward it on unscaled time. Disabling the component resets
 * the label to its normal size.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>操作ピルの文字。ホバー中は文字が少し大きくなる。静かな表示では動かさない。</summary>
    public sealed class DialoguePillTextFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        const float HoverSec = 0.12f;
        const float HoverScale = 0.05f;
        Button _button;
        TMP_Text _label;
        bool _hover, _quiet;
        float _h;

        public static void Create(Button button)
        {
            var fx = button.gameObject.AddComponent<DialoguePillTextFx>();
            fx._button = button;
            fx._label = button.GetComponentInChildren<TMP_Text>();
        }

        public void SetQuiet(bool quiet) => _quiet = quiet;

        public void ResetFeedback()
        {
            _hover = false;
            _h = 0f;
            Paint();
        }

        public void OnPointerEnter(PointerEventData eventData) => _hover = true;
        public void OnPointerExit(PointerEventData eventData) => _hover = false;

        void OnDisable() => ResetFeedback();

        void Update()
        {
            float target = _hover && _button.IsInteractable() ? 1f : 0f;
            // The factor moves by 1/0.12 per second, so a full grow or shrink takes 0.12 s. Quiet
            // mode or reduced UI motion jumps straight to the target.
            _h = _quiet || GameSettings.ReduceUiMotion ? target
                : Mathf.MoveTowards(_h, target, Time.unscaledDeltaTime / HoverSec);
            Paint();
        }

        void Paint()
        {
            if (_label == null) return;
            // When _h is 1 the label scales to 1.05, and when _h is 0 it returns to 1.
            float s = 1f + HoverScale * _h;
            Ui.SetScale(_label.transform, new Vector3(s, s, 1f));
        }
    }
}
