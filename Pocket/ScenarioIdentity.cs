/*
 * Gives scenario lines and choices random ids, copies a line with fresh ids, reports empty or
 * duplicate ids, and hashes the branch layout into a hex digest. FillMissingIds and Duplicate
 * write ids onto the objects they are given. Validate only reads, and returns ScenarioIssue
 * entries. LayoutHash walks sections in section-id order, so listing sections in another order
 * gives the same digest unless the first listed section, which it records as the entry, changes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Pocket
{
    public static class ScenarioIdentity
    {
        public static string NewId()
        {
            // Format "N" gives 32 lowercase hex digits with no hyphens, so an id holds no
            // separators.
            return Guid.NewGuid().ToString("N");
        }

        public static ScenarioLine Duplicate(ScenarioLine source)
        {
            var copy = source.Copy();
            // The copied line and each non-null choice on it get new ids, so the duplicate does
            // not trip the duplicate-id check in Validate when placed beside its source.
            copy.id = NewId();
            if (copy.choices != null)
                foreach (var ch in copy.choices)
                    if (ch != null) ch.id = NewId();
            return copy;
        }

        public static void FillMissingIds(ScenarioData data)
        {
            foreach (var s in data.sections)
            {
                if (s.lines == null) continue;
                foreach (var l in s.lines)
                {
                    // Only null or empty ids are replaced and existing ids are kept, so a second
                    // run changes nothing.
                    if (string.IsNullOrEmpty(l.id)) l.id = NewId();
                    if (l.choices != null)
                        foreach (var c in l.choices)
                            if (string.IsNullOrEmpty(c.id)) c.id = NewId();
                }
            }
        }

        public static List<ScenarioIssue> Validate(ScenarioData data)
        {
            var errors = new List<ScenarioIssue>();
            // Reports on one id: an id already in used is a duplicate. The line set is shared
            // across the whole scenario, but choices get a fresh set per line, so two lines may
            // each have a choice with the same id.
            Action<string, HashSet<string>, string, string, int> check = (id, used, kind, section, line) =>
            {
                // An empty id is an error only once the scenario has a revision above 0.
                if (string.IsNullOrWhiteSpace(id))
                {
                    if (data.revision > 0) errors.Add(ScenarioIssue.At(section, line, kind + " id が空"));
                }
                else if (!used.Add(id))
                    errors.Add(ScenarioIssue.At(section, line, kind + " id の重複: " + id));
            };
            // The check lambda reads data.revision, so it is only called after this null test.
            if (data == null) return errors;
            if (data.revision < 0) errors.Add(ScenarioIssue.At(null, -1, "脚本の revision は 0 以上"));
            if (data.sections == null) return errors;

            // Ordinal comparison, so ids that differ only in case count as distinct.
            var lineIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in data.sections)
            {
                if (s == null) { errors.Add(ScenarioIssue.At(null, -1, "空のセクション")); continue; }
                if (s.lines == null) continue;
                for (var i = 0; i < s.lines.Count; i++)
                {
                    var l = s.lines[i];
                    if (l == null) { errors.Add(ScenarioIssue.At(s.id, i, "空の行")); continue; }
                    check(l.id, lineIds, "行", s.id, i);
                    if (l.choices == null) continue;
                    var choices = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var c in l.choices)
                    {
                        if (c == null) { errors.Add(ScenarioIssue.At(s.id, i, "空の選択肢")); continue; }
                        check(c.id, choices, "選択肢", s.id, i);
                    }
                }
            }
            return errors;
        }

        /// <summary>Hash of the branch layout: the entry section, each section's next section,
        /// and the line and choice ids with their destinations. Text and presentation fields
        /// are excluded.</summary>
        public static string LayoutHash(ScenarioData data)
        {
            var text = new StringBuilder();
            // Each value is written length-prefixed, so "ab" becomes "2:ab" and null or empty
            // becomes "0:". Fields therefore cannot run together: ids "a","bc" and "ab","c" give
            // different text.
            Action<string> add = value =>
            {
                if (value == null) value = "";
                text.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
                    .Append(value);
            };

            var sections = new List<ScenarioSection>(data.sections);
            // The first listed section is recorded before sorting as the entry. After the sort,
            // the listed order of the others no longer affects the hash.
            add(sections.Count > 0 ? sections[0].id : null);
            sections.Sort((a, b) => StringComparer.Ordinal.Compare(a.id, b.id));
            foreach (var s in sections)
            {
                add(s.id);
                add(s.next);
                // Counts go in before their items, so moving a choice to another line changes the
                // text. A null list and an empty list both write "1:0".
                var lineCount = s.lines != null ? s.lines.Count : 0;
                add(lineCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (s.lines == null) continue;
                foreach (var l in s.lines)
                {
                    add(l.id);
                    var choiceCount = l.choices != null ? l.choices.Count : 0;
                    add(choiceCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (l.choices == null) continue;
                    foreach (var c in l.choices)
                    {
                        add(c.id);
                        add(c.to);
                    }
                }
            }

            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text.ToString());
                // BitConverter gives uppercase byte pairs joined by hyphens. Stripping the hyphens
                // and lowering the case yields a 64-character lowercase hex string.
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
