/*
 * Places a translucent gold highlight that glides between selected items: Create makes it
 * disabled, MoveTo sets the target, and Update eases both axes toward it with UxTuning.Follow
 * until it lands exactly, then disables itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>選択中の項目の下に敷く印。MoveTo で次の位置へ滑る（最初の一回はその場に置く）。</summary>
    public sealed class UiSelectionGlide : MonoBehaviour
    {
        const float GlideSec = 0.16f;
        RectTransform _rt;
        Vector2 _target;
        bool _placed;

        public static UiSelectionGlide Create(Transform parent, float x, float y, float w, float h)
        {
            Image img = Ui.Round(parent, UiTheme.GoldAt(0.22f), x, y, w, h, 10f);
            img.name = "SelectionGlide";
            var glide = img.gameObject.AddComponent<UiSelectionGlide>();
            glide._rt = img.rectTransform;
            glide._target = glide._rt.anchoredPosition;
            glide.enabled = false;
            return glide;
        }

        /// <summary>左上 (x, y) へ動かす。座標は作ったときと同じ親の中。</summary>
        public void MoveTo(float x, float y)
        {
            // Callers give y growing downward while anchoredPosition grows upward, so y = 120
            // becomes -120.
            _target = new Vector2(x, -y);
            if (!_placed || GameSettings.ReduceUiMotion) _rt.anchoredPosition = _target;
            _placed = true;
            // Update runs only while a gap remains; Follow snaps exactly onto the target, so
            // Update's equality check eventually turns it off.
            enabled = _rt.anchoredPosition != _target;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            Vector2 p = _rt.anchoredPosition;
            p = new Vector2(UxTuning.Follow(p.x, _target.x, dt, GlideSec), UxTuning.Follow(p.y, _target.y, dt, GlideSec));
            _rt.anchoredPosition = p;
            if (p == _target) enabled = false;
        }
    }
}
