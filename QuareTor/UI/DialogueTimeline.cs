using System;
using System.Collections.Generic;
using QuareTor.Data;
namespace QuareTor.UI
{
    /// <summary>
    /// The lines being read, the reading position, the choices answered, the tags they gave and
    /// the pending jump. The dialogue panel reads it; Pocket replays saves into it.
    /// </summary>
    public sealed class DialogueTimeline
    {
        public List<DialogueLine> Lines { get; private set; } = new List<DialogueLine>();
        public int Index { get; set; }
        public string PendingJump { get; set; }
        public readonly List<string> Tags = new List<string>();
        /// <summary>Indexes of the choice lines already answered.</summary>
        public readonly HashSet<int> ChoiceDone = new HashSet<int>();
        /// <summary>Called with (line index, choice index) before a pick is applied.</summary>
        public Action<int, int> BeforePick;
        public readonly StateCache States = new StateCache();

        /// <summary>Takes the list as the new script and starts over at line 0.</summary>
        public void Replace(List<DialogueLine> lines)
        {
            Lines = lines ?? new List<DialogueLine>();
            Index = 0;
            PendingJump = null;
            Tags.Clear();
            ChoiceDone.Clear();
            States.Drop(0);
        }

        /// <summary>Drops the lines after the current one and appends these after it.</summary>
        public void Continue(List<DialogueLine> lines)
        {
            int keep = Lines.Count == 0 ? 0 : Index + 1;
            if (keep < Lines.Count) Lines.RemoveRange(keep, Lines.Count - keep);
            ChoiceDone.RemoveWhere(i => i >= keep);
            Lines.AddRange(lines);
            States.Drop(keep);
        }

        /// <summary>
        /// Answers the current line: a choice with jumpTo leaves it in PendingJump, one with
        /// lines splices them in after the current line.
        /// </summary>
        public void Pick(DialogueChoice choice)
        {
            BeforePick?.Invoke(Index, Lines[Index].choices.IndexOf(choice));
            ChoiceDone.Add(Index);
            if (!string.IsNullOrEmpty(choice.tag)) Tags.Add(choice.tag);
            if (!string.IsNullOrEmpty(choice.jumpTo)) PendingJump = choice.jumpTo;
            else if (choice.lines != null && choice.lines.Count > 0)
            {
                Lines.InsertRange(Index + 1, choice.lines);
                States.Drop(Index + 1);
            }
        }

        /// <summary>Stage state (CG, background, standee, filter, loops) reached at each line.</summary>
        public sealed class StateCache
        {
            readonly List<DialogueStageState<DialogueLine>> _states = new List<DialogueStageState<DialogueLine>>();
            List<DialogueLine> _lines;

            internal void Drop(int from)
            {
                if (from < _states.Count) _states.RemoveRange(from, _states.Count - from);
            }

            /// <summary>The state after the line at index; an index past the end gives the last.</summary>
            public DialogueStageState<DialogueLine> At(List<DialogueLine> lines, int index)
            {
                if (!ReferenceEquals(lines, _lines)) { _lines = lines; _states.Clear(); }
                if (lines == null || lines.Count == 0 || index < 0) return default;
                index = Math.Min(index, lines.Count - 1);
                while (_states.Count <= index)
                {
                    var line = lines[_states.Count];
                    var state = _states.Count == 0 ? default : _states[_states.Count - 1];
                    _states.Add(line == null ? state : state.Apply(line, new DialogueStageChange
                    {
                        HasCg = line.cg != null || line.cgLoader != null,
                        BlankCg = line.blankCg,
                        ClearCg = line.clearCg,
                        HasBackground = line.backgroundLoader != null,
                        HasStandee = line.HasLineStandee,
                        ClearFilter = line.clearFilter,
                        Filter = line.filter,
                        LoopStop = line.loopStop,
                        Loop = line.loopId,
                        LoopChannel = line.loopChannel,
                    }));
                }
                return _states[index];
            }
        }
    }
}
