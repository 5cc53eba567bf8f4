/*
 * Gives ADV dialogue lines a position that survives edits to the script: a line is named by its id
 * plus how many earlier lines in the same list share that id. Validate checks a scene's ids first.
 * Stamp and Pick write the id and occurrence into save data and pick events. Find turns a saved
 * pair back into an index.
 */
using System.Collections.Generic;
using QuareTor.Data;

namespace Pocket
{
    /// <summary>
    /// ADV の台本行への安定 ID / occurrence 索引。JSON を変更せずに、台本差し替え後も
    /// 保存済み line id から安全に位置を再解決する。
    /// </summary>
    internal static class AdvScriptIdentity
    {
        /// <summary>
        /// Fails on any section whose line list is null or empty, on a null line, on a blank line
        /// id, on a line id seen earlier anywhere in the scene, and on a blank or repeated choice
        /// id within one line.
        /// </summary>
        public static bool Validate(AdvScene scene)
        {
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var sec in scene.sections.Values)
            {
                if (!CheckLines(sec.lines)) return false;
            }
            return true;

            bool CheckLines(List<DialogueLine> lines)
            {
                if (lines == null || lines.Count == 0) return false;
                foreach (var l in lines)
                {
                    if (l == null || string.IsNullOrWhiteSpace(l.id) || !seen.Add(l.id)) return false;
                    if (l.choices == null) continue;
                    var choices = new HashSet<string>(System.StringComparer.Ordinal);
                    foreach (var c in l.choices)
                    {
                        if (c == null || string.IsNullOrWhiteSpace(c.id) || !choices.Add(c.id)) return false;
                        // Empty choice branches pass; non-empty ones are checked recursively
                        // against the same scene-wide id set.
                        if (c.lines?.Count > 0 && !CheckLines(c.lines)) return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Counts earlier lines with the same id; for ids a, b, a, a and index 3 the result is 2.
        /// </summary>
        public static int Occurrence(IReadOnlyList<DialogueLine> lines, int index)
        {
            int n = 0;
            for (int i = 0; i < index; i++)
                if (lines[i].id == lines[index].id) n++;
            return n;
        }

        /// <summary>
        /// Counts occurrence down at each match; for ids a, b, a with occurrence 1, index 0 drops
        /// it to 0 and index 2 is returned. Null entries are skipped, and -1 means not found.
        /// </summary>
        public static int Find(IReadOnlyList<DialogueLine> lines, string id, int occurrence)
        {
            if (string.IsNullOrEmpty(id) || occurrence < 0) return -1;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i]?.id == id && occurrence-- == 0) return i;
            return -1;
        }

        public static void Stamp(AdvSaveData save, AdvScene scene, IReadOnlyList<DialogueLine> lines, int index)
        {
            // A scene without a positive revision leaves the save untouched.
            if (scene.scriptRevision <= 0) return;
            save.scriptRevision = scene.scriptRevision;
            save.entryId = scene.entry;
            // An index outside the list stores no line id and occurrence 0.
            save.lineId = index >= 0 && index < lines.Count ? lines[index].id : null;
            save.occurrence = index >= 0 && index < lines.Count ? Occurrence(lines, index) : 0;
        }

        public static AdvSaveEvent Pick(IReadOnlyList<DialogueLine> lines, int index, int n)
        {
            var l = lines[index];
            return new AdvSaveEvent
            {
                type = "pick", at = index, n = n, lineId = l.id,
                choiceId = l.choices[n].id, id = l.choices[n].jumpTo,
                occurrence = Occurrence(lines, index),
            };
        }

        public static AdvSaveEvent Next(AdvSection section, int index)
            => new AdvSaveEvent { type = "next", at = index, id = section.next, sectionId = section.id };
    }
}
