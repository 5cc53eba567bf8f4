/*
 * Holds input state that UiInput updates through Observe on each Refresh: whether the last input
 * was touch, a counter that rises when focus is lost, and the frame in which focus came back.
 * Readers compare Interruption with a value they stored earlier to detect a break, and
 * BlockAdvance is true only during the refocus frame.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// いま使われている入力機器と、入力の途切れ。UiInput が毎フレーム更新する。
    /// </summary>
    public static class UiInputProfile
    {
        /// <summary>最後の操作がタッチなら true。キー表記を隠し、ホバー演出を止める。</summary>
        public static bool Touch { get; private set; }

        /// <summary>ポインターのホバーがある（タッチでない）。</summary>
        public static bool HasHover => !Touch;

        /// <summary>アプリがフォーカスを持っている。</summary>
        public static bool Focused => Application.isFocused;

        /// <summary>フォーカス喪失などで入力が途切れるたびに増える。押しっぱなし系の解除に使う。</summary>
        public static int Interruption { get; private set; }

        /// <summary>フォーカスを取り戻したフレーム。そのクリックで本文を送らない。</summary>
        public static bool BlockAdvance => _refocusFrame == Time.frameCount;

        /// <summary>
        /// Starts as focused, so an app that is unfocused on the first observed frame counts as one
        /// interruption.
        /// </summary>
        static bool _wasFocused = true;
        static int _refocusFrame = -1;

        /// <summary>ゲームの一回分の区切りで、機器の判定と押しっぱなしを捨てる。</summary>
        public static void ResetSession()
        {
            Touch = false;
            // Raising the counter makes holders release their held states even when focus has not
            // changed.
            Interruption++;
            _refocusFrame = -1;
        }

        internal static void Observe(bool touched, bool pointerOrKeys)
        {
            bool focused = Application.isFocused;
            if (focused != _wasFocused)
            {
                if (!focused) Interruption++;
                else _refocusFrame = Time.frameCount;
                _wasFocused = focused;
            }
            // Touch wins within a frame, so a frame with both a touch and a key press stays in
            // touch mode.
            if (touched) Touch = true;
            else if (pointerOrKeys) Touch = false;
        }
    }
}
