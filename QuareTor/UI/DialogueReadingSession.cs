using System.Collections.Generic;
using QuareTor.Data;
namespace QuareTor.UI
{
    /// <summary>The skip step: none, one line forward, or a stop at the end or a choice.</summary>
    internal enum DialogueSkipDecision { None, Line, Finish, Choice, SectionEnd }

    internal enum DialogueAdvanceDecision { None, StopSkip, Finish, Reveal, NextLine }

    internal readonly struct DialogueProgress
    {
        internal readonly bool Finished, ChoicePending, RevealedAll, SkipMode;

        internal DialogueProgress(bool finished, bool choicePending, bool revealedAll, bool skipMode)
        {
            Finished = finished;
            ChoicePending = choicePending;
            RevealedAll = revealedAll;
            SkipMode = skipMode;
        }
    }

    /// <summary>One frame of reading input, as the panel gathered it.</summary>
    internal struct DialogueReadingInput
    {
        internal bool Advance, HeldSkip, Auto, Interrupted, ContinueAfterLastLine, Focused, Finished;
        internal float DeltaTime, SkipInterval, HeldInterval, VoiceRemaining, ShownAll;
        internal string Text;
    }

    /// <summary>A skip step other than None wins over Advance.</summary>
    internal struct DialogueReadingDecision
    {
        internal DialogueSkipDecision Skip;
        internal DialogueAdvanceDecision Advance;
    }

    /// <summary>
    /// 読み進めの状態。台帳 (Timeline) の位置、文字送りと自動送りの時計、スキップを持ち、
    /// 1 フレームごとに何をするかを決める。画面には触らない。
    /// </summary>
    internal sealed class DialogueReadingSession
    {
        internal DialogueTimeline Timeline { get; private set; }
        internal readonly DialogueAdvanceClock Clock = new DialogueAdvanceClock();
        /// <summary>既読スキップ中。早送り (押している間) とは別。</summary>
        internal bool SkipMode { get; set; }
        internal float SkipRemaining { get; set; }
        /// <summary>
        /// Whether the current line had been read before it was entered; skip mode stops on a line
        /// that had not.
        /// </summary>
        internal bool LineRead;

        internal void Bind(DialogueTimeline timeline) { Timeline = timeline; }

        /// <summary>Clears the reading state and keeps the bound timeline.</summary>
        internal void Reset()
        {
            SkipMode = false;
            SkipRemaining = 0f;
            LineRead = false;
            ResetClock();
        }

        internal void EnterLine(int index)
        {
            Timeline.Index = index;
            ResetClock();
        }

        void ResetClock()
        {
            Clock.Shown = Clock.Pause = Clock.AutoTotal = 0f;
            // No auto wait runs until the line is fully shown.
            Clock.AutoRemaining = float.PositiveInfinity;
        }

        /// <summary>An advance press while skipping only stops the skip.</summary>
        internal bool StopSkipOnAdvance(bool advance)
        {
            if (!advance || !SkipMode) return false;
            SkipMode = false;
            return true;
        }

        internal DialogueReadingDecision Resolve(DialogueProgress progress, DialogueReadingInput input)
        {
            var decision = new DialogueReadingDecision();
            // Skip passes read lines only; holding fast-forward passes every line.
            if (SkipMode && !LineRead && !input.HeldSkip)
            {
                SkipMode = false;
                decision.Advance = DialogueAdvanceDecision.StopSkip;
                return decision;
            }
            decision.Skip = Skip(input.HeldSkip, input.DeltaTime, input.SkipInterval, input.HeldInterval, input.Finished, input.ShownAll);
            if (decision.Skip != DialogueSkipDecision.None) return decision;
            decision.Advance = input.Advance
                ? Advance(progress, input.ContinueAfterLastLine, input.ShownAll)
                : Auto(progress, input.DeltaTime, input.Auto, input.Interrupted, input.ContinueAfterLastLine, input.Focused, input.Finished, input.Text, input.VoiceRemaining);
            return decision;
        }

        /// <summary>A press shows the rest of the line first, then goes on.</summary>
        DialogueAdvanceDecision Advance(DialogueProgress progress, bool continueAfterLastLine, float shownAll)
        {
            if (!progress.RevealedAll)
            {
                Clock.Shown = shownAll;
                Clock.Pause = 0f;
                return DialogueAdvanceDecision.Reveal;
            }
            if (progress.ChoicePending) return DialogueAdvanceDecision.None;
            if (progress.Finished) return continueAfterLastLine ? DialogueAdvanceDecision.Finish : DialogueAdvanceDecision.None;
            return DialogueAdvanceDecision.NextLine;
        }

        internal DialogueAdvanceDecision Auto(DialogueProgress progress, float dt, bool auto, bool interrupted,
            bool continueAfterLastLine, bool focused, bool finished, string text, float voiceRemaining)
        {
            if (!auto || progress.SkipMode || progress.ChoicePending || !progress.RevealedAll || !continueAfterLastLine)
                return DialogueAdvanceDecision.None;
            // The wait starts over while interrupted, and starts on a line shown without typing
            // (revealed at once or with no text).
            if (interrupted || float.IsInfinity(Clock.AutoRemaining))
            {
                Clock.BeginAuto(text, voiceRemaining);
                return DialogueAdvanceDecision.None;
            }
            // 窓がフォーカスを失っている間は待ちを進めない
            if (!focused || !Clock.AutoDue(dt)) return DialogueAdvanceDecision.None;
            return finished ? DialogueAdvanceDecision.Finish : DialogueAdvanceDecision.NextLine;
        }

        internal DialogueSkipDecision Skip(bool heldSkip, float dt, float skipInterval, float heldInterval, bool finished, float shownAll)
        {
            if (!SkipMode && !heldSkip) return DialogueSkipDecision.None;
            SkipRemaining -= dt;
            if (SkipRemaining > 0f) return DialogueSkipDecision.None;
            SkipRemaining = heldSkip ? heldInterval : skipInterval;
            if (finished) return DialogueSkipDecision.Finish;
            List<DialogueLine> lines = Timeline.Lines;
            int index = Timeline.Index;
            DialogueLine line = index < lines.Count ? lines[index] : null;
            if (line != null && line.choices != null && line.choices.Count > 0 && !Timeline.ChoiceDone.Contains(index))
            {
                // The line is shown whole so its choices appear, and skipping stops there.
                Clock.Shown = shownAll;
                SkipMode = false;
                return DialogueSkipDecision.Choice;
            }
            if (index >= lines.Count - 1)
            {
                Clock.Shown = shownAll;
                return DialogueSkipDecision.SectionEnd;
            }
            return DialogueSkipDecision.Line;
        }

        /// <summary>Answers the current line's choice (the timeline records it for replay).</summary>
        internal void Pick(DialogueChoice choice) { Timeline.Pick(choice); }
    }
}
