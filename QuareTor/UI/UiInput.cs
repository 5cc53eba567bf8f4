/*
 * Samples the legacy Input API at most once per frame into static fields. Every public property
 * calls Refresh first, so the first read in a frame fills every value and later reads in that
 * frame get the same snapshot. Keyboard keys, pad buttons, mouse and touch are mapped to logical
 * actions such as confirm, cancel, menu, paging, direction and digit shortcuts. Each Refresh also
 * reports touch and press activity to UiInputProfile. ReadPointer adds a separate, uncached read
 * of the mouse buttons, the wheel and the first touch.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// フレームごとの論理入力。旧 Input クラスから 1 フレームに 1 回だけ読み取る。
    /// </summary>
    public static class UiInput
    {
        /// <summary>ポインター（マウス・タッチ）の状態。</summary>
        public struct PointerState
        {
            public bool Held;           // 左ボタンまたは指が押されている
            public bool RightPressed;
            public bool BackPressed;    // マウスの「戻る」ボタン
            public float Wheel;         // 上が正
            public bool HasTouch;       // タッチ入力が使える
            public int TouchCount;
            public bool TouchPressed;   // 最初の指が触れている
            public Vector2 TouchPosition;   // スクリーン座標（px）
        }

        // Pad buttons A, B and Start.
        const KeyCode PadA = KeyCode.JoystickButton0, PadB = KeyCode.JoystickButton1, PadStart = KeyCode.JoystickButton7;

        /// <summary>
        /// Time.frameCount is never negative, so −1 forces the first Refresh to sample.
        /// </summary>
        static int _frame = -1;
        static bool _confirm, _cancel, _submit, _menu, _toggleUi, _cgToggle, _voiceRepeat, _ctrl, _auto,
            _padConfirm, _pagePrev, _pageNext, _first, _last, _skipHold, _activationHeld;
        /// <summary>
        /// The direction fields hold −1, 0 or +1, _digit holds 0 to 9, and _tabStep holds −1, 0 or
        /// +1.
        /// </summary>
        static int _vertical, _verticalHeld, _arrowVertical, _arrowHorizontal, _digit, _tabStep;

        /// <summary>決定（Enter・Space・パッド A）。文章送りと選択に使う。</summary>
        public static bool Confirm { get { Refresh(); return _confirm; } }
        /// <summary>メニュー項目の決定。Confirm と同じキー。</summary>
        public static bool Submit { get { Refresh(); return _submit; } }
        /// <summary>戻る（Esc・Backspace・パッド B）。</summary>
        public static bool Cancel { get { Refresh(); return _cancel; } }
        /// <summary>メニューを開く（Esc・パッド Start）。</summary>
        public static bool Menu { get { Refresh(); return _menu; } }
        /// <summary>
        /// H, C and R each report only the frame in which the key goes down.
        /// </summary>
        public static bool ToggleUi { get { Refresh(); return _toggleUi; } }
        public static bool CgDisplayToggle { get { Refresh(); return _cgToggle; } }
        public static bool VoiceRepeat { get { Refresh(); return _voiceRepeat; } }
        /// <summary>Ctrl を押している間（早送り）。</summary>
        public static bool CtrlHeld { get { Refresh(); return _ctrl; } }
        /// <summary>
        /// The A key reports the frame it goes down; the setting itself is toggled by the caller.
        /// </summary>
        public static bool AutoToggle { get { Refresh(); return _auto; } }
        /// <summary>パッドの決定ボタン。</summary>
        public static bool PadConfirm { get { Refresh(); return _padConfirm; } }
        /// <summary>
        /// PageUp, PageDown, Home and End each report only their key-down frame.
        /// </summary>
        public static bool PagePrevious { get { Refresh(); return _pagePrev; } }
        public static bool PageNext { get { Refresh(); return _pageNext; } }
        public static bool First { get { Refresh(); return _first; } }
        public static bool Last { get { Refresh(); return _last; } }
        /// <summary>演出を飛ばす押下（決定キー・クリック・Ctrl）。</summary>
        public static bool SkipHold { get { Refresh(); return _skipHold; } }
        /// <summary>決定に使うキーかボタンがいま押されている。</summary>
        public static bool ActivationHeld { get { Refresh(); return _activationHeld; } }
        /// <summary>上 -1・下 +1（矢印・W/S）。</summary>
        public static int Vertical { get { Refresh(); return _vertical; } }
        /// <summary>押している間の上下。</summary>
        public static int VerticalHeld { get { Refresh(); return _verticalHeld; } }
        /// <summary>矢印キーだけの上下。</summary>
        public static int ArrowVertical { get { Refresh(); return _arrowVertical; } }
        public static int ArrowHorizontal { get { Refresh(); return _arrowHorizontal; } }
        /// <summary>押された数字 1～9。なければ 0。</summary>
        public static int Digit { get { Refresh(); return _digit; } }
        /// <summary>Tab は +1、Shift+Tab は -1。</summary>
        public static int TabStep { get { Refresh(); return _tabStep; } }

        /// <summary>
        /// Calls Refresh so UiInputProfile is updated even when no property has been read this
        /// frame; the fields below are then read straight from Input on every call.
        /// </summary>
        public static PointerState ReadPointer()
        {
            Refresh();
            var p = new PointerState
            {
                RightPressed = Input.GetMouseButtonDown(1),
                BackPressed = Input.GetMouseButtonDown(3),
                Wheel = Input.mouseScrollDelta.y,
                HasTouch = Input.touchSupported,
                TouchCount = Input.touchCount,
            };
            // Only the first touch's position is reported, but any nonzero touch count counts as
            // pressed.
            if (p.TouchCount > 0)
            {
                p.TouchPressed = true;
                p.TouchPosition = Input.GetTouch(0).position;
            }
            // Held merges the left mouse button and touch, so callers can treat both the same way.
            p.Held = Input.GetMouseButton(0) || p.TouchPressed;
            return p;
        }

        // Play mode without a domain reload keeps statics, and the frame count starts over.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetFrame() { _frame = -1; }

        /// <summary>
        /// Either of the two keys going down this frame is enough.
        /// </summary>
        static bool Down(KeyCode a, KeyCode b) => Input.GetKeyDown(a) || Input.GetKeyDown(b);
        static bool Held(KeyCode a, KeyCode b) => Input.GetKey(a) || Input.GetKey(b);
        /// <summary>
        /// Example: Axis(true, false) is −1 and Axis(false, true) is +1; both at once give 0.
        /// </summary>
        static int Axis(bool negative, bool positive) => (positive ? 1 : 0) - (negative ? 1 : 0);

        static void Refresh()
        {
            // This guard makes the snapshot last for exactly one frame.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            bool enter = Down(KeyCode.Return, KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space);
            _padConfirm = Input.GetKeyDown(PadA);
            // Confirm and Submit are always equal.
            _confirm = _submit = enter || _padConfirm;
            // Escape sets both Cancel and Menu in the same frame, so each caller decides which of
            // the two to honour.
            _cancel = Down(KeyCode.Escape, KeyCode.Backspace) || Input.GetKeyDown(PadB);
            _menu = Down(KeyCode.Escape, PadStart);
            _ctrl = Held(KeyCode.LeftControl, KeyCode.RightControl);
            _toggleUi = Input.GetKeyDown(KeyCode.H);
            _cgToggle = Input.GetKeyDown(KeyCode.C);
            _voiceRepeat = Input.GetKeyDown(KeyCode.R);
            _auto = Input.GetKeyDown(KeyCode.A);
            _pagePrev = Input.GetKeyDown(KeyCode.PageUp);
            _pageNext = Input.GetKeyDown(KeyCode.PageDown);
            _first = Input.GetKeyDown(KeyCode.Home);
            _last = Input.GetKeyDown(KeyCode.End);
            // Any touch at all counts as holding the activation input.
            _activationHeld = Held(KeyCode.Return, KeyCode.KeypadEnter) || Held(KeyCode.Space, PadA)
                || Input.GetMouseButton(0) || Input.touchCount > 0;
            // SkipHold is true whenever activation is held or Ctrl is down.
            _skipHold = _activationHeld || _ctrl;
            _arrowVertical = Axis(Input.GetKeyDown(KeyCode.UpArrow), Input.GetKeyDown(KeyCode.DownArrow));
            // Arrow keys and W/S can add up to ±2 when both are pressed in the same direction, so
            // the sum is clamped to −1..1; opposite directions cancel to 0.
            _vertical = _arrowVertical + Axis(Input.GetKeyDown(KeyCode.W), Input.GetKeyDown(KeyCode.S));
            _vertical = Mathf.Clamp(_vertical, -1, 1);
            // Unlike Vertical, this reads keys held now, not keys that went down this frame.
            _verticalHeld = Axis(Held(KeyCode.UpArrow, KeyCode.W), Held(KeyCode.DownArrow, KeyCode.S));
            _arrowHorizontal = Axis(Input.GetKeyDown(KeyCode.LeftArrow), Input.GetKeyDown(KeyCode.RightArrow));
            // Shift+Tab gives −1, Tab alone gives +1, and no Tab gives 0.
            _tabStep = Input.GetKeyDown(KeyCode.Tab) ? (Held(KeyCode.LeftShift, KeyCode.RightShift) ? -1 : 1) : 0;
            _digit = 0;
            // The loop stops at the first digit found, so pressing 3 and 5 together gives 3;
            // Alpha0 + i and Keypad0 + i step through consecutive KeyCode values.
            for (int i = 1; i <= 9 && _digit == 0; i++)
                if (Down(KeyCode.Alpha0 + i, KeyCode.Keypad0 + i)) _digit = i;

            bool touched = Input.touchCount > 0;
            // A touch marks touch mode; otherwise any key press or left or right click clears it.
            UiInputProfile.Observe(touched, Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1));
        }
    }
}
