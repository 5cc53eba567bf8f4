/*
 * Cuts a save's event history back to a line, keeping the earlier events in order.
 */
using System.Collections.Generic;

namespace Pocket
{
    /// <summary>読み戻す</summary>
    public static class AdvRollback
    {
        /// <summary>指定の行より先の事実を消す（読み戻し）</summary>
        public static List<AdvSaveEvent> Truncate(IReadOnlyList<AdvSaveEvent> events, int lineIndex)
        {
            var keep = new List<AdvSaveEvent>();
            if (events == null) return keep;
            foreach (var ev in events)
            {
                if (ev == null) continue;
                // Stops at the first event past lineIndex, so every later event is dropped too. An
                // event exactly at lineIndex is kept, and null entries are skipped.
                if (ev.at > lineIndex) break;
                keep.Add(ev);
            }
            return keep;
        }
    }
}
