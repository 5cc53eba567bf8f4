/*
 * Tracks the single current PocketScreen and stops the previous screen's gameplay when another is
 * activated. Tick adds capped frame time to the saved play time.
 */
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// 表示中の画面(一つだけ。閉じて消える部品は自分で登録を消す)。時間を数える
    /// 先とゲームの起動を止める先を決める ―― 別の画面が開いた時は今の画面が
    /// 起動を止める。
    ///
    /// 時間を数えるのは、画面が数える設定で、止まっておらず、別の画面へ移る途中
    /// (渡しの演出)でない間だけ。
    /// </summary>
    public static class ScreenActivity
    {
        /// <summary>時間を数える先。どの画面も出ていない時(読み物の最中ほか)は null。</summary>
        public static PocketScreen Current { get; private set; }

        internal static void Activate(PocketScreen screen)
        {
            // Activating the screen that is already current does nothing, so its gameplay is not
            // stopped.
            if (Current == screen) return;
            if (Current != null) Current.StopGameplay();
            Current = screen;
        }

        internal static void Release(PocketScreen screen)
        {
            // Only the current screen clears itself; a screen released after another took over
            // leaves Current unchanged.
            if (Current == screen) Current = null;
        }

        /// <summary>一度に加える時間の上限(秒)。</summary>
        internal const float MaxPlayTimeStep = 1f;

        internal static void Tick(float dt)
        {
            var current = Current;
            // The pause state is refreshed before GameplayPaused is read in the test below.
            if (current != null) current.RefreshPauseState();
            if (current != null && current.CountsPlayTime
                && !current.GameplayPaused
                && !ScreenTransitions.SwapBusy)
                SaveStore.AddPlayTime(System.Math.Min(dt, MaxPlayTimeStep));
        }

        /// <summary>今の画面の起動を止め、登録を消す。</summary>
        internal static void Reset()
        {
            if (Current != null) Current.StopGameplay();
            Current = null;
        }
    }
}
