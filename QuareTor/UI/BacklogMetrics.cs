/*
 * Caches wrapped dialogue text and per-row tops and heights for a virtualized backlog list.
 * Measure rebuilds everything when the source list, font, width, font size or pixel size changes.
 * Otherwise it trims rows past count and appends only new ones, at most maxNewRows per call.
 * FindRow maps a scroll offset to a row index by binary search over Starts.
 */
using System;
using System.Collections.Generic;
using QuareTor.Data;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// Measured row heights for the variable-height list and an index over
    /// their cumulative tops.
    /// </summary>
    internal sealed class BacklogMetrics
    {
        /// <summary>
        /// Starts[i] is the top of row i and Heights[i] its height; both lists stay the same
        /// length, and Starts is cumulative from zero.
        /// </summary>
        internal readonly List<float> Starts = new List<float>();
        internal readonly List<float> Heights = new List<float>();
        /// <summary>
        /// Wrapped text is keyed by line object and survives Truncate, so a row revealed again
        /// after trimming skips wrapping; only Reset clears it.
        /// </summary>
        internal readonly Dictionary<DialogueLine, string> Text = new Dictionary<DialogueLine, string>();
        List<DialogueLine> _source;
        Font _font;
        float _width;
        int _pixels;
        internal int FontSize { get; private set; }
        internal int MeasuredRows { get; private set; }

        internal void Reset()
        {
            _source = null;
            Text.Clear();
            Starts.Clear();
            Heights.Clear();
        }

        /// <summary>
        /// Measure at most maxNewRows newly revealed rows. Rows already
        /// measured are kept between calls, so a large batch is spread over
        /// several frames.
        /// </summary>
        internal void Measure(List<DialogueLine> lines, int count, Font font, float width, int fontSize,
            Func<int, float> bodyTop, int maxNewRows = int.MaxValue)
        {
            int pixels = Ui.Fs(fontSize);
            if (_source != lines || _font != font || FontSize != fontSize
                || _width != width || _pixels != pixels)
            {
                Reset();
                _source = lines;
                _font = font;
                FontSize = fontSize;
                _width = width;
                _pixels = pixels;
            }
            Truncate(count);
            int first = Starts.Count;
            // Example: count 50, first 10 and maxNewRows 8 give count 18, so rows 10 to 17 are
            // measured in this call.
            count = Math.Min(count, first + Math.Min(Math.Max(0, maxNewRows), count - first));
            // The top of the first new row continues from the bottom of the last kept row.
            float y = first == 0 ? 0 : Starts[first - 1] + Heights[first - 1];
            for (int i = first; i < count; i++)
            {
                var line = lines[i];
                string body;
                if (!Text.TryGetValue(line, out body))
                    Text[line] = body = Ui.WrapJp(font, line.text ?? "", pixels,
                        width - (line.speaker == DialogueSpeaker.Narrator ? 52 : 32));
                int lineCount = 1;
                foreach (char c in body) if (c == '\n') lineCount++;
                // Example: bodyTop 30 with two lines at 20 px gives 30 + 2 × 20 × 1.65 + 20 = 116.
                float h = bodyTop(i) + lineCount * pixels * 1.65f + 20;
                Starts.Add(y);
                Heights.Add(h);
                y += h;
                MeasuredRows++;
            }
        }

        internal void Truncate(int count)
        {
            if (Starts.Count <= count) return;
            Starts.RemoveRange(count, Starts.Count - count);
            Heights.RemoveRange(count, Heights.Count - count);
        }

        internal int FindRow(float y)
        {
            // Finds the last row whose top is at or above y; with no rows hi is -1, the loop is
            // skipped and 0 is returned, and a y above the first row also gives 0.
            int lo = 0, hi = Starts.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Starts[mid] <= y) lo = mid; else hi = mid - 1;
            }
            return lo;
        }
    }
}
