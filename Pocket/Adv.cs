/*
 * Builds adventure scenes as named sections of dialogue lines, then plays them back and prepares
 * their assets ahead of display. Adv.Scene collects sections into an AdvScene whose entry is the
 * first section given. AdvPlaybackSession starts at that entry and brings each later section's
 * lines into one DialogueTimeline through EnterSection. It logs section advances and choice picks
 * in a journal, so Capture, RollbackSave and TryRestore can rebuild a position through AdvReplay.
 * AdvAssetPreparation takes AdvAssetContext snapshots of the script position: Begin prepares
 * everything the opening frame needs, then keeps warming the planned upcoming lines, while Refresh
 * and Request keep that work in step with playback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.Rendering;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>
    /// ポケットのアドベンチャー。master の対戦会話演出をそのまま使い、コード上の台本を
    /// ノベルゲームとして上演する。キャラ裏絵は会話文と同時に表示し、既存の正立絵と立絵差分も
    /// pocket の対戦会話の表示規則で反映する。
    /// </summary>
    public sealed class AdvSection
    {
        public string id;
        public string next;                     // 末尾の選択肢が <see cref="DialogueChoice.jumpTo"/> で渡したIDにも従う
        public List<DialogueLine> lines;
        /// <summary>
        /// Setting a single sprite with WithStandee clears standeeFrames, so the two fields never
        /// both come from different calls.
        /// </summary>
        public Sprite standee;
        /// <summary>
        /// When WithStandee stores frames, standee is set to frames[0], so readers of standee still
        /// see the first frame.
        /// </summary>
        public Sprite[] standeeFrames;
        public string standeeId;                // 大型のaddress
        /// <summary>
        /// Null unless WithBgm is called on the section, because WithBgm turns a null id into "".
        /// </summary>
        public string bgm;                      // "" は無音。セクション内で上書きできる
        public float wait;                      // 簡易展開で台詞終了後に待つ秒数
        public bool fadeOnChoice;               // 簡易展開での遷移フェード
    }

    /// <summary>
    /// A script built by Adv.Scene, which sets entry to the first section's id and fills sections
    /// keyed by AdvSection.id.
    /// </summary>
    public sealed class AdvScene
    {
        public string id;
        public string title;                    // スロット等の表示名
        public string entry;                    // 最初のセクションID
        public DialogueCast player, opp;
        public Sprite background;               // <see cref="DialogueLine.background"/> 未指定時の初期値
        public string backgroundId;
        public Func<Sprite> backgroundLoader;
        public Func<IEnumerator> backgroundWarmup;
        public string bgm;
        public List<string> artPaths = new List<string>();
        public bool bottomWindow;               // 下部固定のテキスト窓
        public bool noEndPrompt;                // 末尾の「おしまい」帯を抑止する
        public int scriptRevision;              // バイナリ形状の再利用と形変更の判定
        public string layoutHash;               // 形状・受け渡し位置・表示ID
        public string legacyLayoutHash;         // 画像内容だけをpath stableにした細部識別
        /// <summary>
        /// Keyed by AdvSection.id; Adv.Scene lets a later section with the same id replace an
        /// earlier one.
        /// </summary>
        public readonly Dictionary<string, AdvSection> sections = new Dictionary<string, AdvSection>();

        /// <summary>
        /// Returns null both for a null id and for an unknown id, so callers such as Reset and
        /// EnterSection must handle null instead of catching an exception.
        /// </summary>
        public AdvSection Section(string id) =>
            id != null && sections.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>ポケットのアドベンチャーを作る言語。</summary>
    public static class Adv
    {
        /// <summary>
        /// Sections are stored in argument order, and the first argument becomes the entry. For
        /// example, with sections a, b, a the duplicate is logged, the dictionary keeps two
        /// entries, and entry "a" resolves to the later a. With no sections, entry stays null and
        /// AdvPlaybackSession.Reset will throw.
        /// </summary>
        public static AdvScene Scene(string id, string title, DialogueCast player, DialogueCast opp,
            params AdvSection[] sections)
        {
            var scene = new AdvScene { id = id, title = title, player = player, opp = opp };
            foreach (var section in sections)
            {
                if (scene.sections.ContainsKey(section.id))
                    Debug.LogError($"[Adv] セクション id 重複: {id}/{section.id}");
                scene.sections[section.id] = section;
            }
            scene.entry = sections.Length > 0 ? sections[0].id : null;
            return scene;
        }

        /// <summary>
        /// Copies the params array into a new list, so changes made to the array afterwards do not
        /// reach the section.
        /// </summary>
        public static AdvSection Section(string id, string next, params DialogueLine[] lines) =>
            new AdvSection { id = id, next = next, lines = new List<DialogueLine>(lines) };

        /// <summary>
        /// A section with next null has no follow-on section of its own; any move on comes only
        /// from a choice's jumpTo.
        /// </summary>
        public static AdvSection End(string id, params DialogueLine[] lines) => Section(id, null, lines);

        /// <summary>選択肢から他のセクションへ飛ぶ。master の next を共用し、軸名はpocket側に持つ。</summary>
        public static DialogueChoice Go(string label, string to) =>
            new DialogueChoice(label, to);

        public static AdvSection WithStandee(this AdvSection section, Sprite standee)
        {
            section.standee = standee;
            section.standeeFrames = null;
            return section;
        }

        /// <summary>
        /// A null or empty array clears both fields. For example, three frames give standeeFrames
        /// of length 3 and standee equal to the first frame.
        /// </summary>
        public static AdvSection WithStandee(this AdvSection section, Sprite[] frames)
        {
            section.standeeFrames = frames != null && frames.Length > 0 ? frames : null;
            section.standee = section.standeeFrames != null ? section.standeeFrames[0] : null;
            return section;
        }

        /// <summary>
        /// Unlike the section overload, this stores the id exactly as given, including null.
        /// </summary>
        public static AdvScene WithBgm(this AdvScene scene, string id)
        {
            scene.bgm = id;
            return scene;
        }

        public static AdvSection WithBgm(this AdvSection section, string id)
        {
            section.bgm = id ?? "";
            return section;
        }
    }

    /// <summary>
    /// Tracks which planned lines are ready in three lanes: lane 0 holds images, lane 1 holds text
    /// and lane 2 holds audio. A line moves into _preparedLines once every lane has it, once the
    /// _warm callback finishes it, or once an on-demand request completes it.
    /// </summary>
    internal sealed class AdvAssetPreparation : IDisposable
    {
        /// <summary>
        /// Checked after every wait, so each routine stops once the owner reports it is gone.
        /// </summary>
        private readonly Func<bool> _alive;
        /// <summary>
        /// When set, this replaces the three-lane warming with one call per line.
        /// </summary>
        private readonly Func<DialogueLine, CgDisplayMode, IEnumerator> _warm;
        /// <summary>
        /// When set, this replaces the internal Art.PathProtection with a disposable lease for each
        /// new plan.
        /// </summary>
        private readonly Func<IEnumerable<string>, IDisposable> _protect;
        private OwnedRoutine _routine;
        private IDisposable _lease;
        /// <summary>
        /// _running is true from Own until Run's finally block, and Refresh uses it to avoid
        /// starting a second warming routine.
        /// </summary>
        private bool _running, _hasContext;
        private AdvAssetContext _context;
        private Art.PathProtection _pathProtection;
        private OwnedRoutine _demand;
        private DialogueLine _demandLine;
        private CgDisplayMode _demandMode;
        private Art.PathProtection _demandProtection;
        /// <summary>
        /// Filled by AdvPrefetchPlan.FillLines; the warming loops always take the first unprepared
        /// entry, so list order is preparation order.
        /// </summary>
        private readonly List<DialogueLine> _plannedLines = new List<DialogueLine>(24);
        private readonly HashSet<DialogueLine> _plannedSet = new HashSet<DialogueLine>();
        private readonly HashSet<AdvSection> _visitedSections = new HashSet<AdvSection>();
        private readonly HashSet<string> _plannedPaths = new HashSet<string>();
        private readonly HashSet<DialogueLine> _preparedLines = new HashSet<DialogueLine>();
        /// <summary>
        /// Scratch list that collects lines to remove, so no set is changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<DialogueLine> _retiredPrepared = new List<DialogueLine>();
        private readonly HashSet<DialogueLine>[] _lanePrepared =
        {
            new HashSet<DialogueLine>(), new HashSet<DialogueLine>(), new HashSet<DialogueLine>()
        };
        private static readonly Unity.Profiling.ProfilerMarker PlanMarker = new Unity.Profiling.ProfilerMarker("Adv.PrefetchPlan");

        internal AdvAssetPreparation(Func<bool> alive, Func<DialogueLine, CgDisplayMode, IEnumerator> warm = null,
            Func<IEnumerable<string>, IDisposable> protect = null)
        {
            _alive = alive;
            _warm = warm;
            _protect = protect;
        }

        /// <summary>
        /// Drops any earlier routine, demand and readiness records, so a new context is prepared
        /// from scratch; the caller must drive the returned routine.
        /// </summary>
        internal OwnedRoutine Begin(AdvAssetContext context, System.Action onReady,
            Func<IEnumerator> beforeReady = null)
        {
            CancelWork();
            _preparedLines.Clear();
            foreach (var lane in _lanePrepared) lane.Clear();
            return Own(Prepare(context, onReady, beforeReady));
        }

        /// <summary>
        /// Returns null when the position is unchanged or when a routine is already running. A
        /// running routine rereads _plannedLines on each step, so it picks up the new plan without
        /// a restart.
        /// </summary>
        internal OwnedRoutine Refresh(AdvAssetContext context)
        {
            if (_hasContext && _context.SamePosition(context)) return null;
            UpdatePlan(context);
            return _running ? null : Own(WarmPlannedLines());
        }

        // 表示時刻のvisualは変えず、先読みと記録だけに使う。
        internal void UpdatePlan(AdvAssetContext context)
        {
            using (PlanMarker.Auto())
            {
            // Without a section, planning falls back to the entry section, and then to whichever
            // section the dictionary yields first.
            var activeSection = context.Section ?? context.Scene?.Section(context.Scene.entry);
            if (activeSection == null && context.Scene != null)
                foreach (var section in context.Scene.sections.Values) { activeSection = section; break; }
            // The offset is the position within the section. For example, Index 7 with
            // SectionStart 5 gives 2; with no section the offset is 0.
            AdvPrefetchPlan.FillLines(context.Scene, activeSection,
                context.Section == null ? 0 : context.Index - context.SectionStart, _plannedLines,
                _plannedSet, _visitedSections);
            // 計画から外れた行の準備済み記録だけを削る。場面か表示モードが変われば全て作り直す。
            bool rebuild = !_hasContext || _context.CgMode != context.CgMode ||
                !ReferenceEquals(_context.Scene, context.Scene);
            if (rebuild) _preparedLines.Clear();
            // When the scene and mode are unchanged, each lane loses only the lines that left the
            // plan, so work already done for lines still ahead is kept.
            foreach (var lane in _lanePrepared)
            {
                if (rebuild) lane.Clear();
                else
                {
                    _retiredPrepared.Clear();
                    foreach (var line in lane)
                        if (!_plannedSet.Contains(line)) _retiredPrepared.Add(line);
                    foreach (var line in _retiredPrepared) lane.Remove(line);
                }
            }
            _retiredPrepared.Clear();
            foreach (var line in _preparedLines)
                if (!_plannedSet.Contains(line)) _retiredPrepared.Add(line);
            foreach (var line in _retiredPrepared) _preparedLines.Remove(line);
            _retiredPrepared.Clear();
            // Later warming steps read _context.CgMode to detect a mode change while their work
            // was in progress.
            _context = context;
            _hasContext = true;
            AdvPrefetchPlan.FillPaths(context, _plannedLines, _plannedPaths);
            if (_protect == null)
            {
                (_pathProtection ??= new Art.PathProtection()).Update(_plannedPaths);
                return;
            }
            // The new lease is obtained before the previous one is disposed.
            var protections = _protect(_plannedPaths);
            _lease?.Dispose();
            _lease = protections;
            }
        }

        /// <summary>
        /// Wraps the work in Run so that _running goes back to false when the work ends.
        /// </summary>
        private OwnedRoutine Own(IEnumerator work)
        {
            _running = true;
            return _routine = new OwnedRoutine(Run(work));
        }

        private IEnumerator Run(IEnumerator work)
        {
            try { yield return work; }
            finally { _running = false; }
        }

        /// <summary>
        /// Clears the demand state as well, so a later Request starts a fresh demand routine.
        /// </summary>
        private void CancelWork()
        {
            _routine?.Dispose();
            _routine = null;
            _running = false;
            _demand?.Dispose();
            _demand = null;
            _demandLine = null;
            _demandProtection?.Dispose();
            _demandProtection = null;
        }

        /// <summary>
        /// Releases every protection and lease and forgets the context, so the next Refresh does a
        /// full rebuild.
        /// </summary>
        public void Dispose()
        {
            CancelWork();
            _lease?.Dispose();
            _lease = null;
            _pathProtection?.Dispose();
            _pathProtection = null;
            _plannedSet.Clear();
            _visitedSections.Clear();
            _plannedPaths.Clear();
            _plannedLines.Clear();
            _preparedLines.Clear();
            _retiredPrepared.Clear();
            foreach (var lane in _lanePrepared) lane.Clear();
            _context = default;
            _hasContext = false;
        }

        /// <summary>
        /// Runs in a fixed order: plan, scene background, standees, loop sounds, visible background
        /// and CG, first line, BGM, beforeReady, and then onReady. It checks _alive after each
        /// wait. Once onReady has run, it goes on warming the rest of the plan.
        /// </summary>
        private IEnumerator Prepare(AdvAssetContext context, System.Action onReady,
            Func<IEnumerator> beforeReady)
        {
            // 入場黒幕を隠す前にフレームへ反映する（直後の同期準備で待たない）。
            yield return null;
            if (!_alive()) yield break;
            var first = FirstLineToShow(context);
            UpdatePlan(context);
            // 背景・立絵は遷移直後からある演出なので、先に準備する。
            if (context.Scene != null)
            {
                if (context.Scene.backgroundWarmup != null) yield return context.Scene.backgroundWarmup();
                else if (context.Scene.backgroundLoader != null) { context.Scene.backgroundLoader(); yield return null; }
                if (!_alive()) yield break;
                // Picks the standee in this order: the visible line's own standee, then the
                // context's StandeeId, then the opponent cast's standeePath.
                var standeeId = context.Visible.Standee?.lineStandeeId ??
                    context.StandeeId ?? context.Scene.opp.standeePath;
                yield return Art.WarmStandeePath(standeeId);
                if (!_alive()) yield break;
                yield return Art.WarmStandeePath(context.Scene.player.standeePath);
                if (!_alive()) yield break;
            }
            // 常駐ループはready行まで届いた時点から鳴る。その音のアセット待ちは
            // 演出に欠けではなく、先頭行の文章・音が出そろって入室を終える条件だ。
            var visible = context.Visible;
            // Warms loop channels 0 and 1 of the visible stage, skipping any channel that is
            // empty.
            for (int channel = 0; channel < 2; channel++)
                if (!string.IsNullOrEmpty(visible.Loop(channel)))
                    yield return LoopSe.WarmAsync(new[] { visible.Loop(channel) });
            if (!_alive()) yield break;

            if (visible.Background != null)
                yield return WarmLine(visible.Background, context.CgMode);
            if (!_alive()) yield break;
            // Skips the CG when it is the same line as the background, so that line is not warmed
            // twice.
            if (visible.Cg != null && visible.Cg != visible.Background)
                yield return WarmLine(visible.Cg, context.CgMode);
            if (!_alive()) yield break;
            if (first != null)
            {
                yield return WarmLine(first, context.CgMode);
                if (!_alive()) yield break;
                yield return Ui.WarmText(LineText(first));
                if (!string.IsNullOrEmpty(first.seId))
                    yield return LineSeLibrary.WarmAsync(new[] { first.seId });
                if (!_alive()) yield break;
            }
            // BGM は有界な猶予で待つ。アセット待ちを永久待ちにしないよう、絶対的な締切を持たせる。
            float deadline = Time.unscaledTime + 3f;
            while (!Bgm.IsReady(context.Bgm) && Time.unscaledTime < deadline)
            {
                yield return null;
                if (!_alive()) yield break;
            }
            // 黒から出す前に演出を置く。
            if (beforeReady != null) yield return beforeReady();
            if (!_alive()) yield break;
            onReady?.Invoke();
            // Passes the first line in so it is marked prepared and the lanes skip it.
            yield return WarmPlannedLines(first);
        }

        /// <summary>
        /// Looks for a line in this order: the active line, the first non-null line of the current
        /// section, the entry section, then any section.
        /// </summary>
        private static DialogueLine FirstLineToShow(AdvAssetContext context)
        {
            if (context.ActiveLine != null) return context.ActiveLine;
            if (context.Section?.lines != null)
                foreach (var line in context.Section.lines) if (line != null) return line;
            var first = context.Scene != null ? context.Scene.Section(context.Scene.entry) : null;
            if (first?.lines != null)
                foreach (var line in first.lines) if (line != null) return line;
            foreach (var line in AllSceneLines(context)) if (line != null) return line;
            return null;
        }

        private static IEnumerable<DialogueLine> AllSceneLines(AdvAssetContext context)
        {
            if (context.Scene?.sections == null) yield break;
            foreach (var section in context.Scene.sections.Values)
                if (section?.lines != null)
                    foreach (var line in section.lines) yield return line;
        }

        /// <summary>
        /// Loads the background only when a loader exists. The CG is skipped when CG display is Off
        /// or the sprite is already set. The standee is warmed only for lines that have their own.
        /// </summary>
        internal static IEnumerator WarmLine(DialogueLine line, CgDisplayMode mode)
        {
            if (line == null) yield break;
            if (line.backgroundLoader != null)
            {
                if (line.backgroundWarmup != null) yield return line.backgroundWarmup();
                else { line.backgroundLoader(); yield return null; }
            }
            if (mode != CgDisplayMode.Off && line.cg == null && line.cgLoader != null)
            {
                if (line.cgWarmup != null) yield return line.cgWarmup();
                else { line.cgLoader(); yield return null; }
            }
            if (line.HasLineStandee) yield return Art.WarmStandeePath(line.lineStandeeId);
        }

        // 画像・文章・音の三系統を並行して予熱する。終わった系統は未準備の行が残っていれば再開する。
        private IEnumerator WarmPlannedLines(DialogueLine firstPrepared = null)
        {
            // Marks the first line as prepared, since Prepare already warmed it before onReady.
            if (firstPrepared != null) _preparedLines.Add(firstPrepared);
            if (_warm != null)
            {
                while (_alive())
                {
                    DialogueLine next = null;
                    foreach (var candidate in _plannedLines)
                        if (!_preparedLines.Contains(candidate)) { next = candidate; break; }
                    if (next == null) yield break;
                    var mode = _context.CgMode;
                    yield return _warm(next, mode);
                    // Marks the line prepared only if the CG mode did not change during the wait
                    // and the line is still planned; otherwise the loop picks it again or moves
                    // on.
                    if (mode == _context.CgMode && _plannedLines.Contains(next)) _preparedLines.Add(next);
                }
                yield break;
            }
            // RestartLane lets a finished lane come back when the plan gains new lines while other
            // lanes are still running.
            yield return Together(new[] { WarmLane(0), WarmLane(1), WarmLane(2) }, RestartLane);
        }

        /// <summary>
        /// Returns true when the line can be shown now. It returns false while work is needed, and
        /// work is non-null only when a new demand routine was created. A repeat request for the
        /// same line and mode gets false and null work while the current demand runs.
        /// </summary>
        internal bool Request(DialogueLine line, CgDisplayMode mode, out OwnedRoutine work)
        {
            work = null;
            // A null line is treated as ready, and readiness counts only under the context's
            // current CG mode.
            if (line == null || (_context.CgMode == mode && _preparedLines.Contains(line))) return true;
            if (ReferenceEquals(_demandLine, line) && _demandMode == mode && _demand != null) return false;
            // Any earlier demand for a different line or mode is dropped, and protection is moved
            // to this line's paths.
            _demand?.Dispose();
            (_demandProtection ??= new Art.PathProtection())
                .Update(AdvPrefetchPlan.Paths(_context, new[] { line }));
            _demandLine = line;
            _demandMode = mode;
            work = _demand = new OwnedRoutine(PrepareDemand(line, mode));
            return false;
        }

        /// <summary>
        /// Warms image, text and audio together. Afterwards it clears _demandLine but keeps
        /// _demand, so a new request for the same line starts fresh work.
        /// </summary>
        private IEnumerator PrepareDemand(DialogueLine line, CgDisplayMode mode)
        {
            yield return Together(WarmLine(line, mode), Ui.WarmText(LineText(line)), WarmAudio(line));
            if (_context.CgMode == mode) _preparedLines.Add(line);
            _demandLine = null;
        }

        /// <summary>
        /// Each lane keeps its own done set. A result is dropped without recording when the mode
        /// changed or the line left the plan meanwhile.
        /// </summary>
        private IEnumerator WarmLane(int lane)
        {
            var done = _lanePrepared[lane];
            while (_alive())
            {
                DialogueLine next = null;
                foreach (var candidate in _plannedLines)
                    if (!done.Contains(candidate) && !_preparedLines.Contains(candidate))
                        { next = candidate; break; }
                if (next == null) yield break;
                var mode = _context.CgMode;
                yield return lane == 0 ? WarmLine(next, mode) :
                    lane == 1 ? Ui.WarmText(LineText(next)) : WarmAudio(next);
                if (mode != _context.CgMode || !_plannedSet.Contains(next)) continue;
                done.Add(next);
                // A line becomes fully prepared only after image, text and audio lanes have all
                // recorded it.
                if (_lanePrepared[0].Contains(next) && _lanePrepared[1].Contains(next) &&
                    _lanePrepared[2].Contains(next)) _preparedLines.Add(next);
            }
        }

        // 準備する行が残っていない系統は再開しない
        private IEnumerator RestartLane(int lane)
        {
            // Returning null leaves the lane slot empty in Together for this pass; it is asked
            // again on the next pass.
            if (!_alive()) return null;
            foreach (var candidate in _plannedLines)
                if (!_lanePrepared[lane].Contains(candidate) && !_preparedLines.Contains(candidate))
                    return WarmLane(lane);
            return null;
        }

        /// <summary>
        /// Warms the line's sound effect and then its loop, skipping whichever id is empty.
        /// </summary>
        private static IEnumerator WarmAudio(DialogueLine line)
        {
            if (!string.IsNullOrEmpty(line.seId))
                yield return LineSeLibrary.WarmAsync(new[] { line.seId });
            if (!string.IsNullOrEmpty(line.loopId))
                yield return LoopSe.WarmAsync(new[] { line.loopId });
        }

        internal static IEnumerator Together(params IEnumerator[] tasks) =>
            Together(tasks, null);

        /// <summary>
        /// Runs every lane one step per pass, all in one routine. AsyncOperation and
        /// CustomYieldInstruction waits are polled here rather than handed on. Other non-null
        /// values are passed up to whatever drives this enumerator before the pass moves to the
        /// next lane.
        /// </summary>
        private static IEnumerator Together(IEnumerator[] tasks,
            Func<int, IEnumerator> restart)
        {
            var lanes = new OwnedRoutine[tasks.Length];
            try
            {
                for (int i = 0; i < tasks.Length; i++) lanes[i] = new OwnedRoutine(tasks[i]);
                bool pending;
                do
                {
                    pending = false;
                    // 終了した系統を同じフレームで次へ進める（1フレーム空けない）
                    for (int i = 0; i < lanes.Length; i++)
                    {
                        var lane = lanes[i];
                        // A finished lane's slot is null, so restart can start it again within the
                        // same pass.
                        if (lane == null && restart != null)
                        {
                            var next = restart(i);
                            if (next != null) lane = lanes[i] = new OwnedRoutine(next);
                        }
                        if (lane == null) continue;
                        // 待たれている非同期 IO の完了を、進めたフレームで見る。
                        if ((lane.Current as AsyncOperation)?.isDone == false) { pending = true; continue; }
                        if ((lane.Current as CustomYieldInstruction)?.keepWaiting == true) { pending = true; continue; }
                        // MoveNext runs only after the lane's current wait has finished, so a lane
                        // never moves past an unfinished AsyncOperation.
                        if (lane.MoveNext())
                        {
                            pending = true;
                            if (lane.Current != null && !(lane.Current is AsyncOperation) &&
                                !(lane.Current is CustomYieldInstruction)) yield return lane.Current;
                        }
                        else { lane.Dispose(); lanes[i] = null; }
                    }
                    // Waits one frame per pass while any lane is active, and ends once all lanes
                    // finish and restart returns null for each.
                    if (pending) yield return null;
                } while (pending);
            }
            finally
            {
                // Disposes any lanes still running when the enumerator is stopped early.
                foreach (var lane in lanes) lane?.Dispose();
            }
        }

        /// <summary>
        /// Yields the spoken text and every non-null choice label, because both are drawn on
        /// screen.
        /// </summary>
        private static IEnumerable<string> LineText(DialogueLine line)
        {
            yield return line.text;
            if (line.choices != null)
                foreach (var choice in line.choices)
                    if (choice != null) yield return choice.label;
        }
    }

    /// <summary>次の台本上の位置。直前のビューや背景が現在表示中であることに依存しない。</summary>
    internal readonly struct AdvAssetContext
    {
        /// <summary>
        /// A snapshot of the script position; SamePosition compares only scene, section, indices
        /// and CG mode.
        /// </summary>
        internal readonly AdvScene Scene;
        internal readonly AdvSection Section;
        internal readonly int Index, SectionStart;
        internal readonly DialogueLine ActiveLine;
        /// <summary>
        /// Stage state of what is currently shown; Prepare reads its standee, loops, background and
        /// CG.
        /// </summary>
        internal readonly DialogueStageState<DialogueLine> Visible;
        internal readonly string StandeeId, Bgm;
        internal readonly CgDisplayMode CgMode;

        internal AdvAssetContext(AdvScene scene, AdvSection section, int index, int sectionStart,
            DialogueLine activeLine, DialogueStageState<DialogueLine> visible, string standeeId,
            string bgm, CgDisplayMode cgMode)
        {
            Scene = scene;
            Section = section;
            Index = index;
            SectionStart = sectionStart;
            ActiveLine = activeLine;
            Visible = visible;
            StandeeId = standeeId;
            Bgm = bgm;
            CgMode = cgMode;
        }

        /// <summary>
        /// ActiveLine, Visible, StandeeId and Bgm are ignored, so changes to those alone do not
        /// trigger a replan in Refresh.
        /// </summary>
        internal bool SamePosition(AdvAssetContext other) =>
            ReferenceEquals(Scene, other.Scene) && ReferenceEquals(Section, other.Section) &&
            Index == other.Index && SectionStart == other.SectionStart && CgMode == other.CgMode;
    }

    /// <summary>ポケット側の台本と再生状態。master の会話描画へ渡すのは現在の描画データだけです。</summary>
    internal sealed class AdvPlaybackSession
    {
        internal readonly AdvScene Scene;
        /// <summary>
        /// Holds the lines of every section entered so far, in order, with Index as the playback
        /// position.
        /// </summary>
        internal readonly DialogueTimeline Timeline = new DialogueTimeline();
        internal AdvSection Section { get; private set; }
        internal int SectionStart { get; private set; }
        internal AdvSectionState State;
        /// <summary>
        /// Journal of section advances and choice picks that saves and rollback replay.
        /// </summary>
        private readonly List<AdvSaveEvent> _journal = new List<AdvSaveEvent>();

        internal AdvPlaybackSession(AdvScene scene)
        {
            Scene = scene ?? throw new ArgumentNullException(nameof(scene));
            // Records each pick before the timeline applies it, so the journal sees the choice at
            // its original index.
            Timeline.BeforePick = (index, choice) =>
                _journal.Add(AdvScriptIdentity.Pick(Timeline.Lines, index, choice));
            Reset();
        }

        /// <summary>
        /// Throws when the entry section is missing. State is built from the scene first, then the
        /// entry section is applied.
        /// </summary>
        internal void Reset()
        {
            Section = Scene.Section(Scene.entry) ?? throw new ArgumentException("開始セクションがありません。");
            SectionStart = 0;
            State = AdvSectionState.FromScene(Scene).Apply(Section);
            _journal.Clear();
            Timeline.Replace(new List<DialogueLine>(Section.lines));
        }

        /// <summary>
        /// Returns false and changes nothing when the target is missing or has no lines. When
        /// fromChoice is set, the advance is not logged, because BeforePick already recorded the
        /// pick.
        /// </summary>
        internal bool EnterSection(string id, bool fromChoice = false)
        {
            var next = Scene.Section(id);
            if (next?.lines == null || next.lines.Count == 0) return false;
            if (!fromChoice) _journal.Add(AdvScriptIdentity.Next(Section, Timeline.Index));
            // The new section starts just after the current line. For example, Index 4 gives
            // SectionStart 5, and an empty timeline gives 0.
            SectionStart = Timeline.Lines.Count == 0 ? 0 : Timeline.Index + 1;
            Timeline.Continue(next.lines);
            Timeline.Index = SectionStart;
            Timeline.PendingJump = null;
            Section = next;
            State = State.Apply(next);
            return true;
        }

        /// <summary>
        /// Saves at the current timeline index together with the whole journal.
        /// </summary>
        internal AdvSaveData Capture() => CaptureAt(Timeline.Index, _journal);

        private AdvSaveData CaptureAt(int index, List<AdvSaveEvent> journal)
        {
            // Events are copied, so later journal entries do not change a save that was already
            // taken.
            var save = new AdvSaveData
            {
                sceneId = Scene.id, label = Scene.title, index = index,
                events = journal.ConvertAll(ev => ev.Copy())
            };
            AdvScriptIdentity.Stamp(save, Scene, Timeline.Lines, index);
            return save;
        }

        /// <summary>
        /// Returns null for a negative index or one past the current position.
        /// </summary>
        internal AdvSaveData RollbackSave(int index)
        {
            if (index < 0 || index > Timeline.Index) return null;
            // 内部位置だけを戻し、巻き戻し前の実プレイ記録を次の採用まで残す。
            return CaptureAt(index, AdvRollback.Truncate(_journal, index));
        }

        /// <summary>
        /// Fails when the save is for another scene. It tries strict matching first and then loose
        /// matching, and reports through partial whether the loose match lost anything.
        /// </summary>
        internal bool TryRestore(AdvSaveData save, out bool partial, out string error)
        {
            partial = false;
            if (save == null || save.sceneId != Scene.id)
            {
                error = "会話IDが一致しません";
                return false;
            }
            AdvRestoreResult restored;
            if (!AdvReplay.TryBuild(Scene, save, out restored, out error))
                // 厳密な一致で復元できなければ、緩い照合で再試行する。
                if (!AdvReplay.TryBuild(Scene, save, out restored, out error, true)) return false;
            Section = restored.Section;
            SectionStart = restored.SectionStart;
            State = restored.State;
            Timeline.Replace(restored.Lines);
            Timeline.Index = restored.Index;
            Timeline.Tags.AddRange(restored.Tags);
            // Each journaled pick marks its choice line as done, so a restored session cannot pick
            // that choice again.
            foreach (var ev in restored.Journal)
                if (ev.type == "pick") Timeline.ChoiceDone.Add(ev.at);
            // 決定直後の保存なら、遷移先へ進む前の再選択を防ぐ。
            if (restored.ResolvedChoiceLine >= 0) Timeline.ChoiceDone.Add(restored.ResolvedChoiceLine);
            // The session's journal is replaced with the one rebuilt from the save, so later saves
            // continue from the restored history.
            _journal.Clear();
            _journal.AddRange(restored.Journal);
            partial = restored.Partial;
            return true;
        }
    }
}
