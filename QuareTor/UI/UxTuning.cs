/*
 * Collects timing and distance constants for UI motion, plus three helpers: Follow eases a value
 * exponentially, Spring moves it like a critically damped spring with a velocity kept by the
 * caller, and ScaledPause gives the wait after punctuation. Follow and Spring both return the
 * exact target once close, and Spring never passes its goal.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 動きと間合いの定数、およびその補間。秒・px は 1280×720 の座標で表す。
    /// </summary>
    public static class UxTuning
    {
        // 会話ログ
        public const float BacklogArrowPx = 4f;
        public const float BacklogArrowSec = 0.12f;
        public const float BacklogArrivalSec = 0.5f;
        public const float BacklogUnderlineSec = 0.14f;
        public const float BacklogWaveBlendSec = 0.2f;
        public const float BacklogWaveFollowSec = 0.08f;
        public const float BacklogWheelStepPx = 60f;

        // 自動送り・読み進め
        public const float AutoWaitBaseSec = 1.2f;
        public const float AutoWaitPerChar = 0.07f;
        public const float AutoVoiceTailSec = 0.5f;
        public const float AutoMarkRevealSec = 0.12f;
        public const float SkipStepSec = 0.05f;
        public const float FfStepSec = 0.08f;
        public const float WheelAdvanceInterval = 0.15f;
        public const float TouchHoldSkipSec = 0.6f;
        public const float TouchSwipeLogPx = 80f;
        public const float TouchHoldMovePx = 20f;

        // 会話画面の飾り
        public const float ReadingControlStaggerSec = 0.04f;
        public const float ReadingControlFadeSec = 0.18f;
        public const float StillDriftAmount = 0.03f;
        public const float StillDriftSec = 24f;
        public const float BackdropFadeSec = 0.5f;
        public const float BackdropFilterSec = 0.6f;
        public const float StandeeTurnSec = 0.18f;
        public const float StandeeSwapSec = 0.25f;
        public const float StandeeEnterSec = 0.35f;
        public const float StandeeSlidePx = 40f;
        public const float WindowMoveSec = 0.3f;
        public const float WindowMovePx = 16f;
        public const float EnterDelayAfterFade = 0.15f;

        // 選択肢
        public const float ChoicePickHoldSec = 0.25f;
        public const float ChoiceFadeSec = 0.2f;
        public const float ChoiceStaggerSec = 0.06f;
        public const float ChoiceGuardSec = 0.35f;

        // 画面の出入り
        public const float EntranceStaggerSec = 0.08f;
        public const float EntranceInSec = 0.35f;
        public const float ScreenSwapOutSec = 0.25f;
        public const float ScreenSwapInSec = 0.3f;
        public const float SceneEndOutSec = 0.6f;
        public const float SceneEndInSec = 0.5f;
        public const float SceneSwapOutSec = 0.4f;
        public const float SceneSwapInSec = 0.4f;
        public const float CrossfadeSec = 0.5f;
        public const float MapPickSec = 0.3f;
        public const float MapReadyGuardSec = 0.4f;

        // セーブ枠
        public const float SlotPageSec = 0.25f;
        public const float SlotPageSlidePx = 40f;
        public const float SlotContextFadeSec = 0.15f;
        public const float SlotInfoFadeSec = 0.18f;

        // Callers stop updating once the value equals the target, so both helpers snap onto it
        // when the remaining gap is below these.
        const float FollowSnap = 0.0005f;
        const float SpringSnap = 0.01f;

        /// <summary>
        /// 目標へ指数的に近づく。seconds でおよそ 99% 進み、残りがわずかになれば目標ちょうどを返す。
        /// </summary>
        public static float Follow(float current, float target, float dt, float seconds)
        {
            // A zero or negative duration jumps straight to the target; a negative dt is treated
            // as 0, so the value stays put.
            if (seconds <= 0f) return target;
            // exp(-4.6) is about 0.01, so once dt adds up to seconds, about 1% of the gap is left.
            // With seconds 0.16 and dt 1/60, each frame covers about 38% of the remaining gap, and
            // splitting the same time into more frames gives the same result.
            float next = current + (target - current) * (1f - Mathf.Exp(-4.6f * Mathf.Max(0f, dt) / seconds));
            return Mathf.Abs(target - next) < FollowSnap ? target : next;
        }

        /// <summary>
        /// 臨界減衰ばね（SmoothDamp と同じ式）。duration はおよその到達時間。止まれば goal ちょうどを返し、速度を 0 にする。
        /// </summary>
        public static float Spring(float current, float goal, ref float velocity, float dt, float duration)
        {
            // omega sets the stiffness; duration 0.3 gives omega about 6.67, and the 0.0001 floor
            // avoids dividing by zero.
            float omega = 2f / Mathf.Max(0.0001f, duration);
            float x = omega * Mathf.Max(0f, dt);
            // This cubic in the denominator approximates exp(-x), the decay over one step.
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - goal;
            float temp = (velocity + omega * change) * dt;
            velocity = (velocity - omega * temp) * decay;
            float next = goal + (change + temp) * decay;
            // No overshoot: crossing the goal lands on it.
            if ((change > 0f) == (next < goal) || Mathf.Abs(goal - next) < SpringSnap)
            {
                // Reached when next ends on the other side of goal from where current started, or
                // within 0.01 of it; zeroing velocity keeps the next call from carrying on past
                // goal.
                velocity = 0f;
                return goal;
            }
            return next;
        }

        /// <summary>句読点の後の間（秒）。speed で割る。間を置かない文字は 0。</summary>
        public static float ScaledPause(char c, float speed)
        {
            float pause;
            switch (c)
            {
                case '。': case '！': case '？': case '!': case '?': pause = 0.32f; break;
                case '…': case '―': pause = 0.2f; break;
                case '、': case '，': case ',': pause = 0.12f; break;
                default: return 0f;
            }
            // Speed is floored at 0.01: '。' at speed 2 waits 0.16 s, while '、' at speed 0 waits 12
            // s.
            return pause / Mathf.Max(0.01f, speed);
        }
    }
}
