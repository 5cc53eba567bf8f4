/*
 * A bit-flag set of dialogue input buttons, one bit each, so several can be combined with bitwise
 * OR.
 */
using System;

namespace QuareTor.UI
{
    /// <summary>会話入力のボタン集合。1 ボタン 1 ビット。</summary>
    [Flags]
    public enum DialogueButtons
    {
        /// <summary>
        /// None is zero, so a set with no button pressed equals None.
        /// </summary>
        None = 0,
        Confirm = 1 << 0,
        Cancel = 1 << 1,
        ToggleUi = 1 << 2,
        CgDisplayToggle = 1 << 3,
        VoiceRepeat = 1 << 4,
        CtrlHeld = 1 << 5,
        AutoToggle = 1 << 6,
        PadConfirm = 1 << 7,
        PagePrevious = 1 << 8,
        PageNext = 1 << 9,
        First = 1 << 10,
        Last = 1 << 11,
        Submit = 1 << 12,
    }
}
