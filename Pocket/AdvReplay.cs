/*
 * Rebuilds a reading position from a save by replaying its pick and next events against the
 * current script, starting from the scene's entry section. TryBuild copies each event and checks
 * it against the script, by stable line and choice IDs when the save carries them and by raw
 * indexes otherwise. As it goes, it grows a local line list, tag list, section state and journal,
 * and nothing outside them is modified. In lenient mode, once at least one event has applied, a
 * mismatch stops the replay and the position falls back to the start of the last section reached.
 * Every failure returns false with a reason, including exceptions.
 */
using System;
using System.Collections.Generic;
using QuareTor.Data;

namespace Pocket
{
    /// <summary>復元した読み位置。開始節から pick と next を再生して作る</summary>
    internal sealed class AdvRestoreResult
    {
        /// <summary>
        /// The flattened script as replayed: the entry lines, inline choice lines spliced in, and
        /// appended sections. SectionStart, Index and each event's at all index into this list.
        /// </summary>
        public List<DialogueLine> Lines;
        public List<string> Tags;
        public List<AdvSaveEvent> Journal;
        public AdvSection Section;
        /// <summary>
        /// Section state after applying the entry section and then each section entered, in order.
        /// </summary>
        public AdvSectionState State;
        /// <summary>開始節の始まり</summary>
        public int SectionStart;
        /// <summary>読み戻す行</summary>
        public int Index;
        /// <summary>Index の行で選択肢を選び済みなら、その行の位置。-1 なら無し</summary>
        public int ResolvedChoiceLine = -1;
        /// <summary>部分再現</summary>
        public bool Partial;
    }

    /// <summary>セーブ履歴から開始節を辿り直す。画面が持つ再生状態を作り替えない</summary>
    internal static class AdvReplay
    {
        /// <summary>
        /// lenient allows a partial restore instead of failure when a later event or the current
        /// line no longer matches.
        /// </summary>
        public static bool TryBuild(AdvScene scene, AdvSaveData data, out AdvRestoreResult result, out string error, bool lenient = false)
        {
            result = null;
            error = null;
            try
            {
                if (scene == null || data == null) return Fail("シーンまたはセーブが無い", out error);
                AdvSection section = scene.Section(scene.entry);
                if (section?.lines == null) return Fail("開始セクションが無い、または行が無い", out error);
                if (data.events == null) return Fail("イベント履歴が無い", out error);
                if (data.version > AdvSaveData.CurrentVersion) return Fail("新しい版のセーブ", out error);
                // A save counts as identified if it has a script revision, an entry id or a line
                // id. Such a save must match the scene id and entry and must carry a line id, and
                // the scene itself needs a positive revision.
                bool identified = data.scriptRevision > 0 ||
                    !string.IsNullOrEmpty(data.entryId) ||
                    !string.IsNullOrEmpty(data.lineId);
                if (identified && (scene.scriptRevision <= 0 || scene.id != data.sceneId ||
                    scene.entry != data.entryId || string.IsNullOrEmpty(data.lineId)))
                    return Fail("シーン・開始節・現在行の ID が不一致", out error);
                // A revisioned scene must pass ID validation. A save without IDs is then replayed
                // by index only when the scene's legacy layout hash equals its current one.
                if (scene.scriptRevision > 0)
                {
                    if (!AdvScriptIdentity.Validate(scene))
                        return Fail("脚本の ID が欠落または重複", out error);
                    if (!identified && (string.IsNullOrEmpty(scene.legacyLayoutHash) ||
                        scene.legacyLayoutHash != scene.layoutHash))
                        return Fail("ID の無い旧セーブと脚本の構造が不一致", out error);
                }

                AdvSectionState state = AdvSectionState.FromScene(scene);
                state = state.Apply(section);
                // A copy, so the inserts and removals below never touch the section's own list.
                var lines = new List<DialogueLine>(section.lines);
                int sectionStart = 0;
                var tags = new List<string>();
                int resolvedChoiceLine = -1;
                int applied = 0;
                var journal = new List<AdvSaveEvent>();
                // Line position of the last applied event. HasChoicesThrough scans only lines
                // after it.
                int lastAt = -1;
                bool HasChoicesThrough(int through)
                {
                    for (int a = lastAt + 1; a <= through; a++)
                        if (lines[a]?.choices?.Count > 0) return true;
                    return false;
                }
                // In strict mode, or before any event has applied, this is an ordinary failure.
                // Otherwise it sets a message that includes the applied count and returns true,
                // and the caller then breaks out instead of returning false.
                bool CannotApply(string reason, out string err)
                {
                    if (!lenient || applied == 0) return Fail(reason, out err);
                    // 途中で当たらなかったら、その節の頭から再開をうたう
                    err = reason + "（" + applied + " 件まで当たったので、その節の頭から再開）";
                    return true;
                }
                for (int k = 0; k < data.events.Count; k++)
                {
                    AdvSaveEvent ev = data.events[k];
                    if (ev == null)
                    {
                        if (CannotApply("イベントが空", out error)) break;
                        return false;
                    }
                    // Copied so that recomputing at, n or sectionId never rewrites the events
                    // stored in the save.
                    ev = ev.Copy();
                    bool bad = false;
                    switch (ev.type)
                    {
                        case "pick":
                            // Identified saves find the line by ID and occurrence, replacing the
                            // stored at. A negative result fails the range check below.
                            if (identified) ev.at = AdvScriptIdentity.Find(lines, ev.lineId, ev.occurrence);
                            if (ev.at < 0 || ev.at >= lines.Count)
                            {
                                bad = true;
                                // This break leaves only the switch. bad then stops the event loop
                                // right after it.
                                if (CannotApply("pick の行位置が範囲外", out error)) break;
                                return false;
                            }
                            DialogueLine line = lines[ev.at];
                            // With IDs, the choice index comes from the choice id. A missing
                            // choice id, or a line at or before the previous event, forces n to
                            // -1, so events must move strictly forward.
                            if (identified) ev.n = line.choices?.FindIndex(c => c.id == ev.choiceId) ?? -1;
                            if (identified && (ev.at <= lastAt || string.IsNullOrEmpty(ev.choiceId))) ev.n = -1;
                            if (line?.choices == null || ev.n < 0 || ev.n >= line.choices.Count)
                            {
                                bad = true;
                                if (CannotApply("選択肢が脚本と不一致", out error)) break;
                                return false;
                            }
                            DialogueChoice choice = line.choices[ev.n];
                            if (choice == null)
                            {
                                bad = true;
                                if (CannotApply("選択肢が空", out error)) break;
                                return false;
                            }
                            // A null jumpTo and an empty one compare as equal. A changed
                            // destination rejects the event.
                            if (identified && (choice.jumpTo ?? "") != (ev.id ?? ""))
                            {
                                bad = true;
                                if (CannotApply("選択肢の遷移先が変更された", out error)) break;
                                return false;
                            }
                            // Lines between the previous event and this pick must not hold
                            // choices, because the history would have recorded a pick for them.
                            if (identified && HasChoicesThrough(ev.at - 1))
                            {
                                bad = true;
                                if (CannotApply("履歴に無い選択肢が途中にある", out error)) break;
                                return false;
                            }
                            // For revisioned scenes, the journaled event is rebuilt from its
                            // position and choice index instead of keeping the copied fields.
                            if (scene.scriptRevision > 0) ev = AdvScriptIdentity.Pick(lines, ev.at, ev.n);
                            if (!string.IsNullOrEmpty(choice.tag)) tags.Add(choice.tag);
                            if (!string.IsNullOrEmpty(choice.jumpTo))
                            {
                                AdvSection jump = scene.Section(choice.jumpTo);
                                if (jump?.lines == null)
                                {
                                    // Removes the tag added above so that a rejected pick leaves
                                    // tags unchanged.
                                    if (!string.IsNullOrEmpty(choice.tag)) tags.RemoveAt(tags.Count - 1);
                                    bad = true;
                                    if (CannotApply("ジャンプ先セクションが無い、または行が無い: " + choice.jumpTo, out error)) break;
                                    return false;
                                }
                                if (ev.at + 1 < lines.Count) lines.RemoveRange(ev.at + 1, lines.Count - ev.at - 1);
                                state = state.Apply(jump);
                                section = jump;
                                sectionStart = lines.Count;
                                lines.AddRange(jump.lines);
                            }
                            else if (choice.lines != null && choice.lines.Count > 0)
                            {
                                // Without a jump, the choice's lines are spliced in right after
                                // the choice line, and the section and sectionStart stay the same.
                                lines.InsertRange(ev.at + 1, choice.lines);
                            }
                            break;
                        case "next":
                            // With IDs, a next must leave the current section toward that
                            // section's declared next.
                            if (identified && (ev.sectionId != section.id || ev.id != section.next))
                            {
                                bad = true;
                                if (CannotApply("直列遷移の接続が変更された", out error)) break;
                                return false;
                            }
                            // A next follows the last line, so its position becomes the final
                            // index.
                            if (identified) ev.at = lines.Count - 1;
                            // Unlike a pick, the check includes the event's own line, since no
                            // choice may be left unanswered before moving on.
                            if (identified && HasChoicesThrough(ev.at))
                            {
                                bad = true;
                                if (CannotApply("履歴に無い選択肢が途中にある", out error)) break;
                                return false;
                            }
                            AdvSection continued = scene.Section(ev.id);
                            if (continued?.lines == null)
                            {
                                bad = true;
                                if (CannotApply("next セクションが無い、または行が無い: " + ev.id, out error)) break;
                                return false;
                            }
                            if (scene.scriptRevision > 0) ev.sectionId = section.id;
                            state = state.Apply(continued);
                            section = continued;
                            sectionStart = lines.Count;
                            lines.AddRange(continued.lines);
                            break;
                        default:
                            bad = true;
                            if (CannotApply("未知のイベント: " + ev.type, out error)) break;
                            return false;
                    }
                    // In lenient mode a rejected event ends the replay; later events are not
                    // tried.
                    if (bad) break;
                    journal.Add(ev);
                    lastAt = ev.at;
                    applied++;
                }

                // True whenever the replay stopped before using every event.
                bool partial = applied < data.events.Count;
                int at = identified ? AdvScriptIdentity.Find(lines, data.lineId, data.occurrence) : data.index;
                // After an early stop the position moves to the start of the last section reached.
                if (partial) at = sectionStart;
                else if (at < 0 || at >= lines.Count || identified && (at < lastAt ||
                    HasChoicesThrough(at - 1)))
                {
                    // A current line that cannot be placed also falls back to the section start in
                    // lenient mode; strict mode fails.
                    if (!CannotApply("現在行が無い、または現在行までの履歴が不一致", out error)) return false;
                    partial = true;
                    at = sectionStart;
                }
                // If a pick happened on the current line, its position is reported so that line
                // counts as already answered.
                if (!partial) foreach (var ev in journal)
                    if (ev.type == "pick" && ev.at == at) resolvedChoiceLine = at;
                // An identified partial result is rebuilt from a strict replay of a synthetic
                // save. That save keeps only the journal events before sectionStart and is stamped
                // at sectionStart, so the returned lines, tags and state match a direct restore to
                // that point.
                if (partial && identified)
                {
                    var same = new AdvSaveData {
                        sceneId = scene.id, index = sectionStart,
                        events = journal.FindAll(ev => ev.at < sectionStart)
                    };
                    AdvScriptIdentity.Stamp(same, scene, lines, sectionStart);
                    // Being strict, this call either fails or returns a full result, so the
                    // recursion goes only one level deep.
                    if (!TryBuild(scene, same, out result, out string msg, false)) return Fail(msg, out error);
                    result.Partial = true;
                    return true;
                }
                result = new AdvRestoreResult
                {
                    Lines = lines, Tags = tags, Journal = journal, Section = section, State = state,
                    SectionStart = sectionStart, Index = at, ResolvedChoiceLine = resolvedChoiceLine,
                    Partial = partial
                };
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during replay becomes an ordinary failure carrying its message.
                return Fail("例外: " + ex.Message, out error);
            }
        }

        private static bool Fail(string reason, out string error)
        {
            error = reason;
            return false;
        }
    }
}
