/*
 * Checks a loaded ScenarioData for authoring mistakes and returns them as ScenarioIssue entries;
 * an empty list means none were found. Validate first adds the id checks from ScenarioIdentity and
 * stops if any section, line or choice is null, because every later step dereferences them. It
 * then checks the scene fields, unique section ids, each section's next target, wait and filter,
 * each line's speaker, text, entrance and filter, and each choice's label and target. Last,
 * CheckReachability walks from the first section.
 */
using System;
using System.Collections.Generic;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>脚本の誤りを人が読める形にした一つ。セクション名なしで返る問題もある(読めない・無い場合)。</summary>
    public sealed class ScenarioIssue
    {
        public string sectionId;                          // null = シーン全体
        public int line = -1;                             // −1 = セクション全体

        public string message;

        /// <summary>
        /// Returns only the message, so printing an issue leaves out its section and line.
        /// </summary>
        public override string ToString() { return message; }

        public static ScenarioIssue At(string sectionId, int line, string message)
        {
            return new ScenarioIssue { sectionId = sectionId, line = line, message = message };
        }
    }

    /// <summary>
    /// 脚本ファイルに誤りが無いか見る(跳び先ちがい・値の書き間違い・辿り着けない節など)。
    /// </summary>
    public static class ScenarioValidator
    {
        /// <summary>
        /// 返る問題の数が 0 なら誤りは無い。静的に登録された作品は引かない。
        /// </summary>
        public static List<ScenarioIssue> Validate(ScenarioData d)
        {
            var errors = new List<ScenarioIssue>();
            if (d == null)
            {
                Add(errors, null, -1, "脚本が読めない(JSON が壊れている)");
                return errors;
            }
            errors.AddRange(ScenarioIdentity.Validate(d));
            // Any null entry stops the checks here with only the identity issues, which already
            // name each null section, line or choice.
            if (d.sections != null && (d.sections.Exists(s => s == null
                || (s.lines != null && s.lines.Exists(l => l == null
                || (l.choices != null && l.choices.Exists(c => c == null)))))))
                return errors;
            if (string.IsNullOrEmpty(d.id)) Add(errors, null, -1, "シーン id が空");
            if (string.IsNullOrEmpty(d.title)) Add(errors, null, -1, "シーンのタイトルが空");
            // Returning here also guarantees that CheckReachability can read sections[0].
            if (d.sections == null || d.sections.Count == 0)
            {
                Add(errors, null, -1, "セクションが 1 つも無い");
                return errors;
            }

            // Uses the default string comparison, which is ordinal and case-sensitive, so "A" and
            // "a" are different sections.
            var ids = new HashSet<string>();
            foreach (var s in d.sections)
            {
                // A section with an empty id is reported without a section id and is left out of
                // ids.
                if (string.IsNullOrEmpty(s.id)) { Add(errors, null, -1, "セクション id が空"); continue; }
                if (!ids.Add(s.id)) Add(errors, s.id, -1, "セクション id の重複: " + s.id);
            }

            foreach (var s in d.sections)
            {
                if (!string.IsNullOrEmpty(s.next) && !ids.Contains(s.next))
                    Add(errors, s.id, -1, "[" + s.id + "] 流れる先が無い: " + s.next);

                if (s.wait < 0f)
                    Add(errors, s.id, -1, "[" + s.id + "] wait は 0 以上");

                if (!string.IsNullOrEmpty(s.filter) && !BackdropFilter.IsId(s.filter))
                    Add(errors, s.id, -1, "[" + s.id + "] 背景フィルタは warm のいずれか(いまは \"" + s.filter + "\")");

                if (s.lines == null || s.lines.Count == 0)
                {
                    Add(errors, s.id, -1, "[" + s.id + "] 行が 1 つも無い");
                    continue;
                }
                for (var i = 0; i < s.lines.Count; i++)
                {
                    var l = s.lines[i];
                    var at = string.Format("[{0}] {1} 行目", s.id, i + 1);

                    // Array.IndexOf matches exactly, so a speaker key in different case is
                    // reported.
                    if (Array.IndexOf(Scenario.SpeakerKeys, l.who) < 0)
                        Add(errors, s.id, i, at + " 話者は me/opp/nar のいずれか(いまは \"" + l.who + "\")");

                    // A line may have empty text only if it offers at least one choice.
                    if (string.IsNullOrEmpty(l.text) && (l.choices == null || l.choices.Count == 0))
                        Add(errors, s.id, i, at + " 本文が空(選択肢も無い)");

                    CheckEnter(errors, s.id, i, at, l);
                    CheckFilter(errors, s.id, i, at, l);
                    // blankCg conflicts with both naming a cg and clearing one on the same line.
                    if (l.blankCg && (l.clearCg || !string.IsNullOrEmpty(l.cg)))
                        Add(errors, s.id, i, at + " blankCg は cg / clearCg と同じ行に指定できない");

                    if (l.choices == null) continue;
                    foreach (var c in l.choices)
                    {
                        if (string.IsNullOrEmpty(c.label))
                            Add(errors, s.id, i, at + " 選択肢のラベルが空");
                        // An empty target and an unknown target get separate messages; only the
                        // second names the target.
                        if (string.IsNullOrEmpty(c.to))
                            Add(errors, s.id, i, at + " 選択肢「" + c.label + "」に跳び先が無い");
                        else if (!ids.Contains(c.to))
                            Add(errors, s.id, i, at + " 選択肢「" + c.label + "」の跳び先が無い: " + c.to);
                    }
                }
            }

            CheckReachability(d, errors);
            return errors;
        }

        /// <summary>
        /// 流れる先と選択肢の跳び先を先頭の区画からたどり、どこからも辿り着けない区画と、
        /// 終わり(流れる先も選択肢も無い区画)に行き着かない脚本を咎める。
        /// </summary>
        private static void CheckReachability(ScenarioData d, List<ScenarioIssue> errors)
        {
            // The walk is a depth-first search with a stack. A section is marked visited when
            // popped, so a cycle such as A→B→A ends.
            var entry = d.sections[0].id;                   // 先頭の区画から始まる
            var byId = new Dictionary<string, ScenarioSection>();
            foreach (var s in d.sections)
                if (!string.IsNullOrEmpty(s.id)) byId[s.id] = s;
            if (string.IsNullOrEmpty(entry) || !byId.ContainsKey(entry)) return;           // 跳び先の無い問題は上で出している

            var visited = new HashSet<string>();
            var stack = new Stack<string>();
            stack.Push(entry);
            var ended = false;
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (!visited.Add(id)) continue;
                ScenarioSection s;
                if (!byId.TryGetValue(id, out s)) continue;

                // ended records whether any reachable section is terminal. If A's next is B and B
                // has no next and no choices, it is set at B; the cycle A→B→A never sets it.
                if (IsTerminal(s)) ended = true;
                // Only targets that exist are pushed; unknown ones were already reported in
                // Validate.
                if (!string.IsNullOrEmpty(s.next) && byId.ContainsKey(s.next)) stack.Push(s.next);
                if (s.lines == null) continue;
                foreach (var l in s.lines)
                {
                    if (l.choices == null) continue;
                    foreach (var c in l.choices)
                        if (!string.IsNullOrEmpty(c.to) && byId.ContainsKey(c.to)) stack.Push(c.to);
                }
            }

            foreach (var s in d.sections)
            {
                // Visiting is by id, so when a duplicated id is reached, no section with that id
                // is reported here.
                if (string.IsNullOrEmpty(s.id) || visited.Contains(s.id)) continue;
                Add(errors, s.id, -1, "[" + s.id + "] どこからも辿り着けない(書いても読まれない)");
            }
            // 一つも終わりに届かない(終わりの区画が先頭から辿れない)は読み終えられない脚本。
            if (!ended)
                Add(errors, null, -1, "終わりに行き着かない(流れる先が「終端」の節がひとつも無い)");
        }

        private static bool IsTerminal(ScenarioSection s)
        {
            // A section is terminal when it has no next and no line with a non-empty choices list;
            // a section with no lines at all is terminal.
            if (!string.IsNullOrEmpty(s.next)) return false;
            if (s.lines == null) return true;
            foreach (var l in s.lines)
                if (l.choices != null && l.choices.Count > 0) return false;
            return true;
        }

        /// <summary>
        /// 登場の指定が値でない・方向が揃っていないときに読めなくなる。
        /// 読めない値は演出を黙って無しにするので、ここで言う。
        /// 登場が無い行で起点や時間だけを書いていても、動かないので読めないことを言う。
        /// </summary>
        private static void CheckEnter(List<ScenarioIssue> errors, string sectionId, int line, string at,
            ScenarioLine l)
        {
            var hasEnter = !string.IsNullOrEmpty(l.enter);
            var hasFrom = !string.IsNullOrEmpty(l.enterFrom);
            var hasWho = !string.IsNullOrEmpty(l.enterWho);
            // Delay and duration count as set when non-zero, so a negative value without enter is
            // reported as a missing enter, not as a negative value.
            var hasDelay = l.enterDelay != 0f;
            var hasSec = l.enterSec != 0f;

            if (!hasEnter)
            {
                if (hasFrom || hasWho || hasDelay || hasSec)
                    Add(errors, sectionId, line, at + " 登場の指定(enterFrom 等)があるが enter が無い");
                return;
            }
            // The value checks below run only when enter is present. enterFrom and enterWho are
            // optional and are checked only when given.
            if (!StandeeEnter.IsKind(l.enter))
                Add(errors, sectionId, line, at + " 登場の形は fade/slide/fadeSlide のいずれか(いまは \"" + l.enter + "\")");
            if (hasFrom && !StandeeEnter.IsFrom(l.enterFrom))
                Add(errors, sectionId, line, at + " 登場の起点は left/right/bottom のいずれか(いまは \"" + l.enterFrom + "\")");
            if (hasWho && !StandeeEnter.IsWho(l.enterWho))
                Add(errors, sectionId, line, at + " 登場させる人は opp/me/both のいずれか(いまは \"" + l.enterWho + "\")");
            if (l.enterDelay < 0f)
                Add(errors, sectionId, line, at + " enterDelay は 0 以上");
            if (l.enterSec < 0f)
                Add(errors, sectionId, line, at + " enterSec は 0 以上");
        }

        /// <summary>
        /// 行の背景フィルタの値が読めないことを言う(登場の値と同じ)。
        /// </summary>
        private static void CheckFilter(List<ScenarioIssue> errors, string sectionId, int line, string at,
            ScenarioLine l)
        {
            if (!string.IsNullOrEmpty(l.filter) && !BackdropFilter.IsId(l.filter))
                Add(errors, sectionId, line, at + " 背景フィルタは warm のいずれか(いまは \"" + l.filter + "\")");
        }

        private static void Add(List<ScenarioIssue> list, string sectionId, int line, string message)
        {
            list.Add(ScenarioIssue.At(sectionId, line, message));
        }
    }
}
