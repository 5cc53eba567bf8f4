/*
 * Turns one display frame's dialogue input into a single immutable value. Capture reads the
 * current UiInput flags once and ORs each true flag into a DialogueButtons bit set. It stores that
 * set with the pointer state, the two UiInputProfile values and the UiInput axis and step
 * integers. The bool properties each test one bit of that set. Handlers that receive the same
 * frame therefore read the values captured at that moment instead of querying UiInput again.
 */
namespace QuareTor.UI
{
    /// <summary>
    /// 会話本文の入力処理へ渡す、ある表示フレーム分の入力。
    /// <see cref="UiInput"/> から読み取った入力を、表示フレーム単位の不変スナップショットにまとめる。
    /// </summary>
    internal readonly struct DialogueInputFrame
    {
        /// <summary>
        /// One bit per button. A default(DialogueInputFrame) holds None here, so every button
        /// property reads false and every integer field is zero.
        /// </summary>
        private readonly DialogueButtons _buttons;

        /// <summary>ポインター状態を、会話入力ボタン集合の外に保持する。</summary>
        public readonly UiInput.PointerState Pointer;

        /// <summary>
        /// Unlike the axis fields, Capture takes this value and BlockAdvance from UiInputProfile
        /// rather than UiInput.
        /// </summary>
        public readonly int Interruption;

        public readonly bool BlockAdvance;

        public readonly int Vertical;

        public readonly int VerticalHeld;

        public readonly int Digit;

        public readonly int ArrowHorizontal;

        public readonly int TabStep;

        /// <summary>
        /// Each property masks a single flag and tests for nonzero, so other bits set alongside it
        /// do not change the result.
        /// </summary>
        public bool Confirm => (_buttons & DialogueButtons.Confirm) != 0;

        public bool Cancel => (_buttons & DialogueButtons.Cancel) != 0;

        public bool ToggleUi => (_buttons & DialogueButtons.ToggleUi) != 0;

        public bool CgDisplayToggle => (_buttons & DialogueButtons.CgDisplayToggle) != 0;

        public bool VoiceRepeat => (_buttons & DialogueButtons.VoiceRepeat) != 0;

        public bool CtrlHeld => (_buttons & DialogueButtons.CtrlHeld) != 0;

        public bool AutoToggle => (_buttons & DialogueButtons.AutoToggle) != 0;

        public bool PadConfirm => (_buttons & DialogueButtons.PadConfirm) != 0;

        public bool PagePrevious => (_buttons & DialogueButtons.PagePrevious) != 0;

        public bool PageNext => (_buttons & DialogueButtons.PageNext) != 0;

        public bool First => (_buttons & DialogueButtons.First) != 0;

        public bool Last => (_buttons & DialogueButtons.Last) != 0;

        public bool Submit => (_buttons & DialogueButtons.Submit) != 0;

        /// <summary>
        /// Every parameter is optional, and an omitted one stays None, default, 0 or false, so a
        /// frame can be built with only the inputs a case needs.
        /// </summary>
        public DialogueInputFrame(
            DialogueButtons buttons = DialogueButtons.None,
            UiInput.PointerState pointer = default(UiInput.PointerState),
            int interruption = 0,
            bool blockAdvance = false,
            int vertical = 0,
            int verticalHeld = 0,
            int digit = 0,
            int arrowHorizontal = 0,
            int tabStep = 0)
        {
            _buttons = buttons;
            Pointer = pointer;
            Interruption = interruption;
            BlockAdvance = blockAdvance;
            Vertical = vertical;
            VerticalHeld = verticalHeld;
            Digit = digit;
            ArrowHorizontal = arrowHorizontal;
            TabStep = tabStep;
        }


        /// <summary>ポインターを読み取り、会話入力フレームを作る。</summary>
        public static DialogueInputFrame Capture()
        {
            // The pointer is read first, then passed to the overload that reads everything else.
            return Capture(UiInput.ReadPointer());
        }

        /// <summary>与えられたポインター状態と現在の UI 入力から会話入力フレームを作る。</summary>
        public static DialogueInputFrame Capture(UiInput.PointerState pointer)
        {
            // Starts from None. For example, with only Confirm and CtrlHeld true the set becomes
            // Confirm | CtrlHeld, so those two properties read true and the other eleven read
            // false.
            var buttons = DialogueButtons.None;
            if (UiInput.Confirm) buttons |= DialogueButtons.Confirm;
            if (UiInput.Cancel) buttons |= DialogueButtons.Cancel;
            if (UiInput.ToggleUi) buttons |= DialogueButtons.ToggleUi;
            if (UiInput.CgDisplayToggle) buttons |= DialogueButtons.CgDisplayToggle;
            if (UiInput.VoiceRepeat) buttons |= DialogueButtons.VoiceRepeat;
            if (UiInput.CtrlHeld) buttons |= DialogueButtons.CtrlHeld;
            if (UiInput.AutoToggle) buttons |= DialogueButtons.AutoToggle;
            if (UiInput.PadConfirm) buttons |= DialogueButtons.PadConfirm;
            if (UiInput.PagePrevious) buttons |= DialogueButtons.PagePrevious;
            if (UiInput.PageNext) buttons |= DialogueButtons.PageNext;
            if (UiInput.First) buttons |= DialogueButtons.First;
            if (UiInput.Last) buttons |= DialogueButtons.Last;
            if (UiInput.Submit) buttons |= DialogueButtons.Submit;
            // Arguments follow the constructor's parameter order, which puts the two
            // UiInputProfile values into Interruption and BlockAdvance.
            return new DialogueInputFrame(
                buttons,
                pointer,
                UiInputProfile.Interruption,
                UiInputProfile.BlockAdvance,
                UiInput.Vertical,
                UiInput.VerticalHeld,
                UiInput.Digit,
                UiInput.ArrowHorizontal,
                UiInput.TabStep);
        }
    }
}
