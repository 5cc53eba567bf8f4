/*
 * Maps a 0..1 progress value onto a cubic ease-in-out curve.
 */
namespace QuareTor.UI
{
    /// <summary>補間カーブ。</summary>
    public static class Easing
    {
        /// <summary>0→0、0.5→0.5、1→1 の三次イーズインアウト。</summary>
        public static float EaseInOutCubic(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // t=0.25 gives 4·0.015625=0.0625, and t=0.75 mirrors it to 0.9375.
            return t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
        }
    }
}
