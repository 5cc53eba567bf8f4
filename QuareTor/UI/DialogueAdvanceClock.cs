/*
 * Keeps typewriter reveal and auto-advance timing as plain numbers that a caller advances each
 * frame. Reveal moves a fractional count of shown characters and holds after any character for
 * which UxTuning.ScaledPause returns a pause. BeginAuto sets the auto-advance wait, and AutoDue
 * counts it down.
 */
using UnityEngine;
namespace QuareTor.UI
{
    // Typewriter + auto-advance timing as plain state.
    internal sealed class DialogueAdvanceClock
    {
        internal float Shown, Pause, AutoRemaining, AutoTotal;
        internal bool Reveal(string text, float dt, float speed, float charsPerSecond)
        {
            // Text that is already fully shown, including empty text, returns false, so true is
            // reported only on the frame the last character appears.
            if (text.Length <= (int)Shown) return false;
            if (Pause > 0f)
            {
                Pause -= dt;
                if (Pause > 0f) return false;
                dt = -Pause; Pause = 0f; // spend only the remainder of the pause
            }
            int previous = (int)Shown;
            Shown = Mathf.Min(Shown + dt * charsPerSecond * speed, text.Length);
            int wholeNow = (int)Shown;
            // Scans only the characters passed this frame. The first one with a pause cuts Shown
            // back to just after it and starts the hold, discarding the rest of this frame's
            // advance; the final character never triggers a hold.
            for (int i = previous; i < wholeNow; i++)
            {
                float hold = UxTuning.ScaledPause(text[i], speed);
                if (hold <= 0f || i + 1 >= text.Length) continue;
                Shown = i + 1;
                Pause = hold;
                break;
            }
            return text.Length <= (int)Shown;
        }
        internal void BeginAuto(string text, float voiceRemaining)
        {
            // Reading time is a base plus a per-character term, clamped to 1.6–4.6 s and scaled by
            // the setting; null text counts as length 0. The wait is the longer of that and the
            // remaining voice plus a tail.
            float read = Mathf.Clamp(UxTuning.AutoWaitBaseSec + UxTuning.AutoWaitPerChar * (text?.Length ?? 0), 1.6f, 4.6f)
                * GameSettings.AutoWaitScale;
            AutoTotal = AutoRemaining = Mathf.Max(read, voiceRemaining + UxTuning.AutoVoiceTailSec);
        }
        internal bool AutoDue(float dt) { AutoRemaining -= dt; return AutoRemaining <= 0f; }
    }
}
