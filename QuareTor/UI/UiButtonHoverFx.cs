/*
 * Drives a button's scale, glow alpha, optional focus ring and optional shadow offset from three
 * eased values: hover progress _h, press progress _p and a one-shot pop phase _pop. The pointer
 * handlers only set flags, and Update moves _h and _p toward those flags on unscaled time before
 * calling Paint, which derives every visual from the current values. Attach supplies the glow
 * image and color, while SetMapResponse and EnableHoverRing add the optional parts. Commit plays a
 * small pop and runs its callback after CommitSec, or at once when motion is stilled, the
 * component is inactive or ImmediateCommit is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// ボタンのホバー・押下・決定の手応え。ホバーで少し大きくなり HoverGlow が灯り、押すと沈む。
    /// 押せないボタンは反応しない。クリックでは既定でクリック音を鳴らす。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiButtonHoverFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Durations in seconds of unscaled time: the full hover ramp, the full press ramp, one pop
        /// cycle, and the wait before a committed action runs.
        /// </summary>
        const float HoverSec = 0.12f;
        const float PressSec = 0.06f;
        const float PopSec = 0.24f;
        const float CommitSec = 0.08f;

        /// <summary>クリックでクリック音を鳴らすか（選択肢は自前の決定音を鳴らす）。</summary>
        public bool PlayClickSound = true;
        /// <summary>Commit で決定の間を置かずすぐ実行する。</summary>
        public bool ImmediateCommit;

        Button _button;
        Image _glow, _ring, _shadow;
        Color _glowColor;
        Vector2 _shadowHome;
        bool _hover, _press, _quiet, _emphasis, _ringOnHover, _ringShown, _map;
        /// <summary>
        /// _h and _p run from 0 to 1; _pop also runs from 0 to 1, where 1 means no pop is playing;
        /// _popAmp is the extra scale at the pop's peak.
        /// </summary>
        float _h, _p, _pop = 1f, _popAmp;
        Action _commit;
        float _commitAt;

        /// <summary>ボタンへ付ける（付いていれば光の色だけ替える）。光の板 HoverGlow がなければ作る。</summary>
        public static void Attach(Button button, Color glow)
        {
            // Reusing an existing component means a second Attach only recolors and repaints, and
            // Awake's click listener is not added again.
            UiButtonHoverFx fx = button.GetComponent<UiButtonHoverFx>();
            if (fx == null) fx = button.gameObject.AddComponent<UiButtonHoverFx>();
            fx._glowColor = glow;
            Transform t = button.transform.Find("HoverGlow");
            if (t == null)
            {
                // The glow is a child stretched over the whole button by full anchors and a zero
                // size delta, so it scales together with the button.
                var go = new GameObject("HoverGlow", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(button.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.sizeDelta = Vector2.zero;
                t = go.transform;
            }
            fx._glow = t.GetComponent<Image>();
            // The glow is turned off as a raycast target so it takes no pointer hits of its own.
            fx._glow.raycastTarget = false;
            // Paints at once so the new color shows at the current hover alpha, which is zero at
            // rest.
            fx.Paint();
        }

        void Awake()
        {
            _button = GetComponent<Button>();
            // PlayClickSound is read when the click happens, so changing it after Awake still
            // takes effect.
            if (_button != null) _button.onClick.AddListener(() => { if (PlayClickSound) UiSfx.PlayClick(); });
        }

        /// <summary>会話中の操作ピル。quiet（静かな表示）では動かさず即座に切り替える。</summary>
        public void SetReadingResponse(bool quiet) => _quiet = quiet;

        /// <summary>選択肢。quiet の扱いは操作ピルと同じ。</summary>
        public void SetChoiceResponse(bool quiet) => _quiet = quiet;

        /// <summary>地図の枠。ホバーで枠が浮き、影 shadow（null 可）が下へずれる。</summary>
        public void SetMapResponse(Image shadow)
        {
            _map = true;
            _shadow = shadow;
            // The shadow's position at this moment becomes its home, and Paint offsets from it, so
            // the shadow must already be placed before this call.
            if (shadow != null) _shadowHome = shadow.rectTransform.anchoredPosition;
        }

        /// <summary>ホバー中もフォーカス枠（Focus）を出す。</summary>
        public void EnableHoverRing()
        {
            _ringOnHover = true;
            // If there is no child named Focus with an Image, _ring stays null and Paint skips the
            // ring.
            _ring = transform.Find("Focus")?.GetComponent<Image>();
        }

        /// <summary>
        /// Emphasis raises the hover lift from 0.015 to 0.025 and the full glow factor from 0.8 to
        /// 1; a map frame's 0.03 lift takes precedence over it.
        /// </summary>
        public void SetEmphasis(bool on) => _emphasis = on;

        /// <summary>ホバーと押下の名残を消して静止に戻す。</summary>
        public void ResetFeedback()
        {
            _hover = _press = false;
            _h = _p = 0f;
            _pop = 1f;
            // A pending commit is dropped here, so its callback never runs.
            _commit = null;
            Paint();
        }

        /// <summary>一度ふくらんで光る（状態が変わった合図）。</summary>
        public void Pulse() => Pop(0.05f);

        /// <summary>選んだ枠の押下の跳ね。</summary>
        public void PickPop() => Pop(0.08f);

        /// <summary>決定の跳ねを見せてから then を実行する。</summary>
        public void Commit(Action then)
        {
            Pop(0.04f);
            // An inactive component gets no Update, so its action has to run here; when Still, Pop
            // has already set _pop to 1 and no bounce is shown.
            if (ImmediateCommit || Still || !isActiveAndEnabled)
            {
                then?.Invoke();
                return;
            }
            _commit = then;
            // The delay uses unscaled time so a zero time scale does not hold the action back.
            _commitAt = Time.unscaledTime + CommitSec;
        }

        public void OnPointerEnter(PointerEventData eventData) => _hover = true;
        /// <summary>
        /// Leaving the button also releases the press, so dragging off does not leave it sunk.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) => _hover = _press = false;
        public void OnPointerDown(PointerEventData eventData) => _press = true;
        public void OnPointerUp(PointerEventData eventData) => _press = false;

        /// <summary>
        /// Snaps back to rest so a re-enabled button does not resume in the middle of an animation.
        /// </summary>
        void OnDisable()
        {
            _hover = _press = false;
            _h = _p = 0f;
            _pop = 1f;
            Paint();
        }

        /// <summary>
        /// When Still is true, Approach and Pop jump straight to their end values.
        /// </summary>
        bool Still => _quiet || GameSettings.ReduceUiMotion;

        void Pop(float amp)
        {
            _popAmp = amp;
            // Starting _pop at 0 begins the bump; when Still it stays at 1, so no bump is drawn.
            _pop = Still ? 1f : 0f;
            Paint();
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Without a Button component the effect always responds; a button that is not
            // interactable eases back to rest even while hovered or pressed.
            bool live = _button == null || _button.IsInteractable();
            // Example: from 0 with dt 0.03 each hover step is 0.03 / 0.12 = 0.25, so full hover is
            // reached in four frames.
            _h = Approach(_h, _hover && live ? 1f : 0f, dt, HoverSec);
            _p = Approach(_p, _press && live ? 1f : 0f, dt, PressSec);
            // The pop phase advances linearly and reaches 1 after PopSec.
            if (_pop < 1f) _pop = Mathf.Min(1f, _pop + dt / PopSec);
            Paint();
            if (_commit != null && Time.unscaledTime >= _commitAt)
            {
                Action then = _commit;
                // The field is cleared before the call, so a callback that calls Commit again
                // schedules a new action instead of having it wiped.
                _commit = null;
                then();
            }
        }

        float Approach(float v, float target, float dt, float sec) =>
            Still ? target : Mathf.MoveTowards(v, target, dt / sec);

        void Paint()
        {
            // The bump follows a half sine: 0 at the start, 1 at _pop 0.5, and 0 again at 1.
            float bump = _pop < 1f ? Mathf.Sin(_pop * Mathf.PI) : 0f;
            float lift = _map ? 0.03f : _emphasis ? 0.025f : 0.015f;
            // Example: full hover on a plain button gives 1.015, adding a full press gives 1.015 −
            // 0.03 = 0.985, and a Pulse at its peak adds 0.05.
            float s = 1f + _h * lift - _p * 0.03f + bump * _popAmp;
            Vector3 scale = new Vector3(s, s, 1f);
            // The scale is written only when it changes, so a resting button does not touch its
            // transform every frame.
            if (transform.localScale != scale) transform.localScale = scale;
            if (_glow != null)
            {
                Color c = _glowColor;
                // Glow alpha takes the larger of the hover glow and the pop bump, so a pulse
                // lights the glow even without hover.
                c.a *= Mathf.Max(_h * (_emphasis ? 1f : 0.8f), bump);
                Ui.SetColor(_glow, c);
            }
            if (_ringOnHover && _ring != null)
            {
                // The ring is lit by hover only when hover turned it on, so keyboard focus keeps it.
                bool want = _hover && _h > 0f;
                // _ringShown records that hover switched the ring on, so only a ring that hover
                // lit is switched off again.
                if (want && !_ring.enabled) { _ring.enabled = true; _ringShown = true; }
                else if (!want && _ringShown) { _ring.enabled = false; _ringShown = false; }
            }
            // The shadow slides down by up to 6 units at full hover.
            if (_shadow != null)
                Ui.SetAnchored(_shadow.rectTransform, _shadowHome + new Vector2(0f, -6f * _h));
        }
    }
}
