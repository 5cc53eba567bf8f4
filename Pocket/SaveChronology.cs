/*
 * Produces strictly increasing UTC tick stamps for saves and orders two saves by them, falling
 * back to the savedAt text when either stamp is missing.
 */
using System;

namespace Pocket
{
    /// <summary>セーブの保存時刻を単調に増やし、新旧を比べる。</summary>
    internal static class SaveChronology
    {
        static long _lastStamp;

        internal static long Stamp()
        {
            // Even if the clock stalls or steps back, each stamp exceeds the last: after a stamp
            // of 100, a clock reading of 100 yields 101.
            return _lastStamp = Math.Max(DateTime.UtcNow.Ticks, _lastStamp + 1L);
        }

        internal static int Compare(GameSaveData a, GameSaveData b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a == null)
                return -1;
            if (b == null)
                return 1;
            if (a.savedUtcTicks > 0L && b.savedUtcTicks > 0L)
                return a.savedUtcTicks.CompareTo(b.savedUtcTicks);
            var byText = string.CompareOrdinal(a.savedAt, b.savedAt);
            return byText == 0 ? a.savedUtcTicks.CompareTo(b.savedUtcTicks) : byText;
        }
    }
}
