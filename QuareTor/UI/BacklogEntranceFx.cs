/*
 * Fades the log panel's parts in when it opens. Add registers a part with its delay and gives it a
 * CanvasGroup, Restart stamps the start time and applies the first frame at once, and Update keeps
 * fading until every part is fully shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// The log panel's entrance, a 130 ms eased fade of each part, started
    /// after that part's own delay.
    /// </summary>
    public sealed class BacklogEntranceFx : MonoBehaviour
    {
        readonly List<(CanvasGroup group, float delay)> _parts = new List<(CanvasGroup, float)>();
        float _at;

        public void Add(Transform part, float delay)
        {
            var g = part.GetComponent<CanvasGroup>();
            // An existing CanvasGroup on the part is reused, so only one is ever added.
            if (g == null) g = part.gameObject.AddComponent<CanvasGroup>();
            _parts.Add((g, delay));
        }

        public void Restart()
        {
            _at = Time.unscaledTime;
            enabled = true;
            Tick(_at);
        }

        void Update() { Tick(Time.unscaledTime); }

        internal void Tick(float now)
        {
            float t = now - _at;
            bool done = true;
            foreach (var p in _parts)
            {
                // With reduced motion or outside play mode each part jumps straight to full alpha.
                // Example: with delay 0.05 s at t = 0.115 s, local is 0.5 and the cubic ease-out
                // below gives 1 - 0.5³ = 0.875.
                float local = GameSettings.ReduceUiMotion || !Application.isPlaying
                    ? 1f : Mathf.Clamp01((t - p.delay) / 0.13f);
                float e = 1f - Mathf.Pow(1f - local, 3f);
                Ui.SetAlpha(p.group, e);
                done &= local >= 1f;
            }
            if (done) enabled = false;
        }
    }
}
