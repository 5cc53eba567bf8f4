/*
 * Moves one highlight image vertically to whichever menu button the pointer is over, and fades it
 * out when no usable button is hovered. Create builds the image, puts it behind the buttons in
 * sibling order and hooks every button through UiPointerRelay so Enter and Leave update _hover.
 * Update then eases the image's y toward the hovered button and eases its alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// 縦に並んだメニューのボタンの下に敷く光。ポインターの乗ったボタンへ滑り、離れると消える。
    /// </summary>
    public sealed class UiMenuHoverGlide : MonoBehaviour
    {
        const float GlideSec = 0.12f;
        const float FadeSec = 0.12f;
        Button[] _buttons;
        Image _img;
        float _alpha;
        int _hover = -1;

        /// <summary>x, y, w, h はメニューの板。光はボタンの後ろ、板の上に置く。</summary>
        public static UiMenuHoverGlide Create(Transform parent, float x, float y, float w, float h, Button[] buttons)
        {
            // The image starts with zero height; Place later gives it the hovered button's size.
            Image img = Ui.Round(parent, UiTheme.GoldAt(0.16f), x, y, w, 0f, 10f);
            img.name = "MenuHoverGlide";
            if (buttons.Length > 0 && buttons[0] != null)
                img.transform.SetSiblingIndex(buttons[0].transform.GetSiblingIndex());
            var glide = img.gameObject.AddComponent<UiMenuHoverGlide>();
            glide._img = img;
            // The theme color's alpha is kept as the full brightness before the image is faded to
            // 0.
            glide._alpha = img.color.a;
            glide._buttons = buttons;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null) continue;
                // The local copy lets each closure keep its own index instead of the loop
                // variable.
                int index = i;
                // Leave clears the hover only if this button still owns it, so a late exit after
                // entering the next button does not hide the glow; it also handles the relay's
                // cancel.
                void Leave() { if (glide._hover == index) glide._hover = -1; }
                UiPointerRelay.Attach(buttons[i].gameObject, glide, _ => glide.Enter(index), _ => Leave(), null, null, Leave);
            }
            Ui.SetColorAlpha(img, 0f);
            return glide;
        }

        void Enter(int index)
        {
            // The first hover appears in place; later ones glide from the last button.
            RectTransform target = (RectTransform)_buttons[index].transform;
            // A hidden glow or reduced motion makes the glow jump straight to the button instead
            // of gliding.
            if (_img.color.a <= 0f || GameSettings.ReduceUiMotion) Place(target.anchoredPosition, target.sizeDelta);
            _hover = index;
        }

        void Place(Vector2 pos, Vector2 size)
        {
            _img.rectTransform.anchoredPosition = pos;
            _img.rectTransform.sizeDelta = size;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // A hovered button that is not interactable counts as no hover, so the glow fades out.
            bool on = _hover >= 0 && _buttons[_hover] != null && _buttons[_hover].IsInteractable();
            if (on)
            {
                RectTransform target = (RectTransform)_buttons[_hover].transform;
                RectTransform rt = _img.rectTransform;
                // The x position and the size snap to the button, and only y glides.
                Place(new Vector2(target.anchoredPosition.x, UxTuning.Follow(rt.anchoredPosition.y, target.anchoredPosition.y, dt, GlideSec)),
                    target.sizeDelta);
            }
            float a = GameSettings.ReduceUiMotion ? (on ? _alpha : 0f)
                : Mathf.MoveTowards(_img.color.a, on ? _alpha : 0f, dt * _alpha / FadeSec);
            Ui.SetColorAlpha(_img, a);
        }
    }
}
