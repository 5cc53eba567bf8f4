/*
 * Runs a visual-novel scene on a DialoguePanel and owns its menu, saves, rollback and asset
 * warm-up. Play resets the screen, rebinds the panel's callbacks, restores from a save or starts
 * at the entry section, then begins whole-scene asset preparation; Draw and Update do nothing
 * until that sets RevealReady. Each frame Update gives input to the slots modal, overlays, menu
 * and pause in turn, then steps the panel and handles its requests (menu, finish, rollback),
 * choice jumps, section waits and section.next. After reveal, entering a section first warms its
 * standee and first line in a guarded coroutine, then switches, autosaves and takes a thumbnail.
 * An exception in any guarded preparation swaps the scene for a failure view whose retry replays
 * Play from the save taken at the moment of failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>
    /// ビジュアルノベル画面。ダイアログ基盤(DialoguePanel)に「シーンとセクションの木」を与える。<br/>
    /// メニュー(セーブ・ロード・設定・操作説明・タイトルへ)、手動セーブ/オートセーブ、巻き戻しもここで受け持つ。
    /// </summary>
    public sealed class AdvScreen : PocketScreen
    {
        /// <summary>
        /// Each key must match between ModalFx.Opened, Wrap and Close calls so the same modal is
        /// opened and closed.
        /// </summary>
        const string MenuKey = "adv.menu";
        const string ConfirmTitleKey = "adv.confirm";

        /// <summary>
        /// One panel lives for the whole screen; Play rebinds its callbacks and playback each time,
        /// so state from an earlier scene is replaced rather than kept.
        /// </summary>
        readonly DialoguePanel _dialogue = new DialoguePanel();
        /// <summary>
        /// Filled by UiX.DropdownMenu in DrawMenu; index i is assumed to match MenuItems()[i] so
        /// keyboard focus and Submit can activate the same entry.
        /// </summary>
        internal readonly List<Button> _menuButtons = new List<Button>();
        /// <summary>
        /// Index of the "return to title" entry, set by BuildMenuItems (4 with the current list);
        /// used to send focus back to that item after the confirm dialog closes.
        /// </summary>
        internal int _toTitleItem = -1;
        /// <summary>
        /// -1 means nothing has keyboard focus yet; the first vertical move then picks the first or
        /// last item.
        /// </summary>
        int _menuFocus = -1;
        AdvAssetPreparation _assets;

        internal AdvScene _scene;
        AdvPlaybackSession _playback;
        Action _onSceneEnd;
        /// <summary>
        /// When set, turns the final save into the flow step's result; EndScene falls back to
        /// GameStepResult.Done("done", null) when it is null.
        /// </summary>
        Func<AdvSaveData, GameStepResult> _flowResult;
        /// <summary>
        /// True from a successful start until the scene ends, fails preparation, loads a slot or
        /// gameplay stops; Draw and Update show and advance nothing while it is false.
        /// </summary>
        bool _playing;
        internal AdvSectionState _sectionState;
        /// <summary>
        /// _menuOpen stays true through the close animation; _menuClosing marks that window so
        /// repeated closes are ignored and the menu is drawn as closed.
        /// </summary>
        internal bool _menuOpen;
        bool _menuClosing;
        bool _confirmToTitle;
        bool _confirmClosing;
        Button _confirmButton;
        /// <summary>
        /// Incremented by every CaptureShot; a slotless capture stores its image only if no newer
        /// capture has started since.
        /// </summary>
        int _shotRequest;
        /// <summary>
        /// PNG bytes of the most recent slotless capture, cleared when a capture starts so a save
        /// made meanwhile gets null instead of an older picture.
        /// </summary>
        byte[] _lastShot;
        /// <summary>
        /// Set by BeginRevealPrep, which stops line audio; the first Update after reveal (outside a
        /// swap) clears it and restarts that audio.
        /// </summary>
        bool _revealKick;
        string _waitSectionId;
        float _sectionWait;
        /// <summary>
        /// True while a fade-on-choice screen swap is running; Update returns early and gameplay
        /// counts as paused until the swap callback enters the section.
        /// </summary>
        bool _choiceTransition;

        /// <summary>素材の準備が済み、画面を出して進めてよい状態か。</summary>
        public bool RevealReady { get; private set; }
        internal DialoguePanel Dialogue => _dialogue;
        /// <summary>
        /// Both derive from the playback session and stay null-safe before the first Play.
        /// </summary>
        AdvSection _section => _playback?.Section;
        int _sectionStart => _playback?.SectionStart ?? 0;
        public override bool ReadyToReveal => RevealReady;
        public override bool CountsPlayTime => _playing && RevealReady;
        /// <summary>
        /// Gameplay counts as paused during any menu, panel pause, choice fade, section warm-up or
        /// preparation failure.
        /// </summary>
        protected override bool LocalGameplayPaused =>
            _preparationFailed ||
            _menuOpen || _dialogue.ProgressionPaused ||
            _choiceTransition || _sectionPreparing;
        protected override string CanvasName => "AdvCanvas";

        bool _preparationFailed;
        /// <summary>
        /// Save captured when preparation failed; RetryPreparation hands it back to Play.
        /// </summary>
        AdvSaveData _preparationRestore;

        /// <summary>
        /// _sectionPreparing blocks a second EnterSection while one warm-up runs; Play, CloseScene
        /// and OnGameplayStopped dispose _sectionPreparation so a stale warm-up cannot switch
        /// sections later.
        /// </summary>
        bool _sectionPreparing;
        OwnedRoutine _sectionPreparation;
        /// <summary>
        /// Warm-up for one section: load its standee, then make sure the first line's assets are
        /// ready, then switch. An unknown id skips warming and goes straight to the switch, where
        /// EnterPreparedSection logs it and ends the scene. The finally clears _sectionPreparing
        /// even if the routine stops early.
        /// </summary>
        IEnumerator PrepareSection(string id, bool fromChoice)
        {
            try
            {
                var section = _scene.Section(id);
                if (section == null)
                {
                    CompletePreparedSection(id, fromChoice);
                    yield break;
                }
                // The standee key stays registered with ProtectPaths through the warm-up and the
                // switch; the using block ends that when the routine finishes or its iterator is
                // disposed.
                using (Art.ProtectPaths(new[] { Art.StandeeKey(section.standeeId) }))
                {
                    yield return Art.WarmStandeePath(section.standeeId);
                    if (section.lines != null && section.lines.Count > 0)
                    {
                        var line = section.lines[0];
                        // Only the first line is waited on; later lines are requested one at a
                        // time by PrepareLineForDisplay as they appear.
                        if (!Assets.Request(line, GameSettings.CgDisplay, out var work))
                        {
                            // If Request hands back work, waiting on it is enough; without work
                            // the line is polled once per frame until Request reports it ready.
                            if (work != null)
                                yield return work;
                            else
                                while (!Assets.Request(line, GameSettings.CgDisplay, out _))
                                    yield return null;
                        }
                    }
                    CompletePreparedSection(id, fromChoice);
                }
            }
            finally
            {
                _sectionPreparing = false;
            }
        }
        /// <summary>
        /// Clears the in-progress state before switching so the next EnterSection is accepted once
        /// this switch is done.
        /// </summary>
        void CompletePreparedSection(string id, bool fromChoice)
        {
            _sectionPreparation = null;
            _sectionPreparing = false;
            EnterPreparedSection(id, fromChoice);
        }

        // ---- 起動 ----

        /// <summary>シーンを読み込んでから呼ぶ。restore を渡すと途中の状態で始まる。
        /// 手動セーブ・オートセーブ(Continue)・バックログ巻き戻りが渡してくる(同じ口)。
        /// flowResult を渡すと、フローの一部として会話の結果を返す。</summary>
        public void Play(AdvScene scene, Action onSceneEnd = null, AdvSaveData restore = null,
            Func<AdvSaveData, GameStepResult> flowResult = null)
        {
            ActivateGameplay();
            EnsureBuilt();
            RevealReady = false;
            // Drops any warm-up left over from an earlier Play so it cannot switch sections inside
            // the new scene.
            _sectionPreparation?.Dispose();
            _sectionPreparation = null;
            _sectionPreparing = false;
            _preparationFailed = false;
            _preparationRestore = null;
            // Off during normal play; ShowPreparationFailure turns it on so the failure buttons
            // can be reached by keyboard.
            keyboardNav = false;

            _scene = scene;
            _onSceneEnd = onSceneEnd;
            _flowResult = flowResult;
            _slotsOpen = false;
            _menuOpen = false;
            _confirmToTitle = false;

            // A missing scene or entry section ends the scene at once; RevealReady is set first so
            // a screen swap waiting on it (as in RetryPreparation) can finish.
            if (scene == null || scene.Section(scene.entry) == null)
            {
                Debug.LogError(scene == null
                    ? "[Adv] シーンが無い(脚本が組めていない)"
                    : $"[Adv] 開始セクションが無い: {scene.id}/{scene.entry}");
                RevealReady = true;
                EndScene();
                return;
            }

            _dialogue.OnLineEntered = HandleLineEntered;
            _dialogue.ResolveStandee = BindLineStandee;
            _dialogue.PrepareLine = PrepareLineForDisplay;
            // 一度でも画面で見届けた台詞の記録。
            _dialogue.IsLineRead = line => line != null
                && SaveStore.IsRead(SaveStore.ReadKey(_scene.id, line));
            _dialogue.AllowBacklogJump = true;
            _playback = new AdvPlaybackSession(scene);
            // A failed restore falls through to a fresh start from the entry section instead of
            // aborting.
            if (restore != null && TryRestore(restore))
            {
                _playing = true;
                UiX.Toast($"{_scene.title}　の続きから");
                MarkDirty();
                BeginRevealPrep();
                return;
            }

            BeginSceneEntry();
            // The enter delay after the fade applies only to a fresh start, not to a restored
            // position.
            _dialogue.SetEnterDelay(UxTuning.EnterDelayAfterFade);
            _playing = true;
            MarkDirty();
            BeginRevealPrep();
        }

        /// <summary>
        /// Line audio is stopped here and restarted by Update via _revealKick, so no voice plays
        /// while assets are still loading behind the curtain.
        /// </summary>
        void BeginRevealPrep()
        {
            _dialogue.StopLineAudio();
            _revealKick = true;
            StartCoroutine(PrepareAssetsAsync());
        }

        /// <summary>
        /// Created once per screen; the liveness check relies on Unity's overloaded null
        /// comparison, which reports a destroyed screen as null.
        /// </summary>
        AdvAssetPreparation Assets => _assets ??= new AdvAssetPreparation(() => this != null, null, null);
        /// <summary>
        /// Built fresh on every access, so each plan or refresh sees the current section, line
        /// index, visual state, standee and BGM.
        /// </summary>
        AdvAssetContext AssetContext => new AdvAssetContext(
            _scene, _section, _dialogue.LineIndex, _sectionStart,
            _dialogue.ActiveLine, _dialogue.VisualState,
            _sectionState.StandeeId, _sectionState.Bgm,
            GameSettings.CgDisplay);
        void RefreshPrefetchPlan() => Assets.UpdatePlan(AssetContext);
        /// <summary>
        /// Before reveal it returns true because the whole-scene preparation is still under way;
        /// after reveal it refreshes the prefetch, requests the line, runs any returned work under
        /// the failure guard, and returns whether the line can be shown now.
        /// </summary>
        bool PrepareLineForDisplay(DialogueLine line)
        {
            if (!RevealReady)
                return true;
            RefreshPrefetchIfNeeded();
            bool ready = Assets.Request(line, GameSettings.CgDisplay, out var work);
            if (work != null) StartCoroutine(GuardAssetPreparation(work));
            return ready;
        }
        internal void RefreshPrefetchIfNeeded()
        {
            var work = Assets.Refresh(AssetContext);
            if (work != null) StartCoroutine(work);
        }

        /// <summary>シーン全体の使用素材を1回で確保する。進行は準備が終わるまで先へ進ませない。</summary>
        internal IEnumerator PrepareAssetsAsync()
        {
            // RevealReady drops to false until the completion callback runs; that callback binds
            // the warmed art and sets it only if the screen still exists, and the last callback
            // prepares backlog metrics with the screen font.
            RevealReady = false;
            return GuardAssetPreparation(Assets.Begin(
                AssetContext,
                () =>
                {
                    if (this)
                    {
                        BindWarmedArt();
                        RevealReady = true;
                    }
                },
                () => _dialogue.PrepareBacklogMetrics(_font)));
        }

        /// <summary>
        /// Steps the routine by hand because C# forbids yield return inside a try that has a catch;
        /// MoveNext runs in its own try and the yield happens outside it. An exception routes to
        /// ShowPreparationFailure with the current save, and the using block disposes the routine
        /// whenever the loop ends.
        /// </summary>
        IEnumerator GuardAssetPreparation(OwnedRoutine work)
        {
            using (work)
            {
                while (true)
                {
                    bool moved = false;
                    Exception error = null;
                    try { moved = work.MoveNext(); }
                    catch (Exception ex) { error = ex; }
                    if (error != null)
                    {
                        ShowPreparationFailure(error, BuildSave());
                        yield break;
                    }
                    if (!moved)
                        yield break;
                    yield return work.Current;
                }
            }
        }

        /// <summary>
        /// Stops play, section waits, line audio and both loop channels, disposes the asset
        /// preparation, and sets RevealReady so the screen counts as ready to reveal; Draw then
        /// shows the failure view because it checks _preparationFailed first.
        /// </summary>
        void ShowPreparationFailure(Exception error, AdvSaveData restore)
        {
            Debug.LogException(error);
            _preparationRestore = restore;
            _preparationFailed = true;
            _playing = false;
            _revealKick = false;
            CancelSectionWait();
            _dialogue.StopLineAudio();
            // Two loop channels, the same 0 and 1 that Update feeds from the panel's LoopId.
            for (int i = 0; i < 2; i++) PlayLoop(i, null);
            _assets?.Dispose();
            keyboardNav = true;
            RevealReady = true;
            MarkDirty();
        }

        /// <summary>
        /// Ignored unless the failure view is up and no leave or swap is in progress. Play runs
        /// inside a screen swap that waits for RevealReady, and it clears _preparationFailed; if
        /// Play throws, the failure view returns with the same save so retry can be tried again.
        /// </summary>
        void RetryPreparation()
        {
            if (!_preparationFailed || _leaving || ScreenTransitions.SwapBusy)
                return;
            var restore = _preparationRestore;
            ScreenTransitions.SwapScreenScene(
                () =>
                {
                    try { Play(_scene, _onSceneEnd, restore, _flowResult); }
                    catch (Exception ex) { ShowPreparationFailure(ex, restore); }
                },
                () => RevealReady);
        }

        /// <summary>
        /// Read marks are keyed by scene id and line, matching the IsLineRead check bound in Play.
        /// </summary>
        void HandleLineEntered(int index, DialogueLine line)
        {
            if (line != null && _scene != null) SaveStore.MarkRead(SaveStore.ReadKey(_scene.id, line));
        }

        // ---- セーブ ----

        internal AdvSaveData BuildSave() => _playback?.Capture();
        /// <summary>
        /// Null when no scene is bound, so callers never get a capture from an empty session.
        /// </summary>
        protected override AdvSaveData CaptureDialogue()
        { return _scene != null ? BuildSave() : null; }

        /// <summary>いま主人公が置かれている位置。</summary>
        internal Vector3 PlayerPlacement => _dialogue.PlayerPlacement;

        // ---- 共通の保存・読み込み(本体共通のスロット)----

        void OnSaveSlot(int slot) => SaveStore.SaveGameManualWithResultAsync(
            slot, CaptureGameSave(), _lastShot, Slots?.BeginSaveWithResult(slot));

        /// <summary>
        /// LoadSlot returns an error string or null; on null the load is taken over by AdvProduct,
        /// and clearing _playing and _onSceneEnd stops this scene and keeps its end callback from
        /// ever firing.
        /// </summary>
        void OnLoadSlot(int slot)
        {
            _dialogue.StopLineAudio();
            string err = AdvProduct.LoadSlot(slot, gameObject);
            if (err != null) { Slots?.ShowError(err); return; }
            // 表示中のシーンは捨てる
            _playing = false;
            _onSceneEnd = null;
        }

        // ---- サムネイル ----

        /// <summary>いま映っているのを撮る。フレームの末尾まで待ち、
        /// 画面の切り替え中(ScreenTransitions.SwapBusy)は終わるまで待つ。
        ///
        /// 手動セーブスロットへ直接書き込む書き込みには必ずwriteSlotを渡し、
        /// 撮影からPNG保存までの間にスロットが上書きされても古い写真で上塗りしない。</summary>
        /// <param name="writeSlot">≥0なら、撮影中に同スロットが上書きされていたら取り下げる</param>
        internal IEnumerator CaptureShot(int writeSlot = -1)
        {
            // For a slot write, the slot's requested revision is noted now and compared after each
            // wait, so a slot re-saved during the capture is not given this older picture.
            int request = ++_shotRequest;
            _lastShot = null;
            long revision = writeSlot >= 0
                ? SaveSlotRepository.RequestedRevision(writeSlot)
                : 0;
            // Waits at least one end of frame, and keeps waiting while a screen swap is running so
            // the picture is never taken mid-transition.
            do
            {
                while (ScreenTransitions.SwapBusy) yield return null;
                yield return new WaitForEndOfFrame();
            }
            while (ScreenTransitions.SwapBusy);
            // Example: two slotless captures start back to back; the first sees _shotRequest
            // already at 2 and stops without storing anything.
            if (writeSlot < 0
                ? request != _shotRequest
                : revision != SaveSlotRepository.RequestedRevision(writeSlot))
                yield break;
            int w = Screen.width, h = Screen.height;
            // A window under 8 pixels on either side yields no thumbnail.
            if (w < 8 || h < 8) yield break;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            byte[] shot = null;
            IEnumerator encode;
            try
            {
                // The temporary render texture is released in the finally whether or not capture
                // succeeds or throws.
                encode = TryCaptureScreen(rt)
                    ? SaveStore.EncodeThumbAsync(rt, png => shot = png)
                    : null;
            }
            finally
            {
                RenderTexture.ReleaseTemporary(rt);
            }
            if (encode != null)
                yield return encode;
            // Encoding takes frames, so the slot revision is checked again before the result is
            // used.
            if (writeSlot >= 0 &&
                revision != SaveSlotRepository.RequestedRevision(writeSlot))
                yield break;
            // Only the newest request updates _lastShot, which OnSaveSlot and QuitToTitle attach
            // to their saves.
            if (request == _shotRequest)
                _lastShot = shot;
            if (writeSlot >= 0 && shot != null)
                SaveThumbnailRepository.WriteThumbAsync(writeSlot, shot, revision);
        }

        /// <summary>
        /// A failed capture is logged as a warning and yields no thumbnail instead of interrupting
        /// the save flow.
        /// </summary>
        static bool TryCaptureScreen(RenderTexture target)
        {
            try
            {
                ScreenShot.Capture(target);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] サムネイル撮影に失敗: {ex.Message}");
                return false;
            }
        }

        /// <summary>その台詞の前まで巻き戻す。状態(履歴・背景・立ち絵・選択肢位置)は
        /// 巻き戻し用のセーブから作り直す。</summary>
        void RollbackTo(int index)
        {
            // The restore runs inside the screen swap, and the swap waits until RevealReady is set
            // again before finishing.
            ScreenTransitions.SwapScreenScene(
                () => RestoreRollbackTo(index),
                () => RevealReady);
        }

        /// <summary>
        /// No rollback save for that index means nothing changes; a save that no longer matches the
        /// script restarts the scene from the entry section. Either way, assets are prepared again
        /// before the screen is revealed.
        /// </summary>
        internal void RestoreRollbackTo(int index)
        {
            var rollback = _playback?.RollbackSave(index);
            if (rollback == null) return;
            RevealReady = false;
            _dialogue.StopLineAudio();
            if (!TryRestore(rollback))
                BeginSceneEntry();
            MarkDirty();
            BeginRevealPrep();
        }

        // ---- 進行 ----

        void BeginSceneEntry()
        {
            // Resets playback to the entry section and drops any pending section wait before the
            // panel starts.
            _playback.Reset();
            CancelSectionWait();
            BeginDialogue();
        }
        /// <summary>
        /// The section state object comes from the playback session, so later standee and BGM
        /// changes go through it. A player scale of zero or less is passed as 1, while the
        /// opponent's scale is passed as it is.
        /// </summary>
        void BeginDialogue()
        {
            _sectionState = _playback.State;
            _dialogue.BindPlayback(_playback.Timeline);
            _dialogue.Begin(
                this, _scene.player.name, _scene.player.portrait, _scene.player.facing, _scene.player.frames,
                _scene.opp.name, _scene.opp.portrait, _scene.opp.facing, _scene.opp.frames,
                null, _scene.opp.offsetX, _scene.opp.offsetY, _scene.opp.scale,
                1f, 0f, _scene.player.offsetX, _scene.player.offsetY,
                _scene.player.scale > 0f ? _scene.player.scale : 1f);
            ApplyPanelExtras();
        }

        /// <summary>
        /// A partial match is accepted with a warning and resumes at the start of the last section
        /// that still matched; a hard mismatch or an exception during seeking returns false so the
        /// caller starts over.
        /// </summary>
        bool TryRestore(AdvSaveData data)
        {
            if (!_playback.TryRestore(data, out bool partial, out string reason))
                return Fail(data, reason);
            if (partial)
                Debug.LogWarning(
                    $"[Save] 脚本が変わって履歴の途中までしか当たらない({reason})。" +
                    $"当たった節の頭から再開します: {data.sceneId}");
            try
            {
                CancelSectionWait();
                BeginDialogue();
                _dialogue.SeekTo(_playback.Timeline.Index);
                return true;
            }
            catch (Exception e) { return Fail(data, $"例外: {e.Message}"); }
        }

        /// <summary>
        /// Always returns false so callers can write return Fail(...).
        /// </summary>
        bool Fail(AdvSaveData data, string why)
        {
            Debug.LogWarning($"[Save] セーブの復元に失敗({why})。脚本が変わった可能性があるため、シーンを最初から再生します: {data.sceneId}");
            return false;
        }

        // ---- 描画 ----

        protected override void Draw()
        {
            // The failure view is drawn even while not playing, because ShowPreparationFailure
            // clears _playing.
            if (_preparationFailed) { DrawPreparationFailure(); return; }
            if (!_playing || !RevealReady) return; // 準備が終わるまでは画面を立てない
            _dialogue.Draw(_root, _font, _scene.background);
            // メニューが開いているあいだだけ(閉じ始めたら外す)
            Ui.SetMenuOpen(_root, _menuOpen && !_menuClosing, true);
            // With noEndPrompt set there is no end button; Update's TakeHostRequest is then
            // allowed to finish the scene on its own.
            if (!_scene.noEndPrompt && AtSceneEnd)
                _dialogue.DrawChoices(_root, _font, new (string, Action)[] { (AdvProduct.EndPromptLabel(), Finish) });
            DrawModals();
        }
        protected override void DrawModals()
        {
            if (_menuOpen) DrawMenu();
            // The shared slot modal handles both saving and loading here.
            DrawSlotsModal(true, OnSaveSlot, OnLoadSlot, true);
            DrawActiveOverlay();
        }

        /// <summary>
        /// Both buttons ignore clicks while leaving or during a screen swap, so a second press
        /// cannot start another transition.
        /// </summary>
        void DrawPreparationFailure()
        {
            Ui.NightBackdrop(_root);
            Ui.Label(_root, _font, "場面を読み込めませんでした。",
                280, 230, 720, 40, 22, UiTheme.Gold, TextAnchor.MiddleCenter);
            Ui.Button(_root, _font, "もう一度試す", 460, 310, 360, 48,
                RetryPreparation);
            Ui.Button(_root, _font, "タイトルへ戻る", 460, 380, 360, 48,
                () => { if (!_leaving && !ScreenTransitions.SwapBusy) AdvProduct.ToTitle(gameObject); });
        }

        // ---- 時間・状態のフック ----

        void BindWarmedArt()
        {
            // Runs once whole-scene preparation is done. A missing background is produced by its
            // loader only on the first call, cast sprites come from the warm cache, and a section
            // without its own standee falls back to the opponent's portrait and frames.
            if (_scene == null) return;
            if (_scene.background == null && _scene.backgroundLoader != null)
                _scene.background = _scene.backgroundLoader();
            BindCast(ref _scene.opp);
            BindCast(ref _scene.player);
            if (!string.IsNullOrEmpty(_sectionState.StandeeId))
                Art.BindCachedStandee(_sectionState.StandeeId, out _sectionState.Standee, out _sectionState.StandeeFrames);
            else
            {
                _sectionState.Standee = _scene.opp.portrait;
                _sectionState.StandeeFrames = _scene.opp.frames;
            }
            _dialogue.SetPlayerStandee(_scene.player.portrait, _scene.player.frames);
            ApplyPanelExtras();
            _dialogue.RefreshPreparedStandee();
            MarkDirty();
        }

        /// <summary>
        /// After reveal a missing standee may be loaded on demand; before reveal only cached
        /// sprites are used, so nothing loads behind the curtain.
        /// </summary>
        void BindLineStandee(DialogueLine line)
        {
            if (line == null || !line.HasLineStandee) return;
            if (RevealReady)
            {
                Art.BindStandeeOrLoad(line.lineStandeeId, out line.lineStandee, out line.lineStandeeFrames);
                return;
            }
            Art.BindCachedStandee(line.lineStandeeId, out line.lineStandee, out line.lineStandeeFrames);
        }

        /// <summary>
        /// Passed by ref so the assignments land in the scene's own field. An empty path leaves the
        /// cast as it is; cached frames replace the old ones, and the first frame stands in as the
        /// portrait when none was found.
        /// </summary>
        static void BindCast(ref DialogueCast cast)
        {
            if (string.IsNullOrEmpty(cast.standeePath)) return;
            Art.BindCachedStandee(cast.standeePath, out Sprite portrait, out Sprite[] frames);
            if (portrait != null) cast.portrait = portrait;
            if (frames != null && frames.Length != 0)
            {
                cast.frames = frames;
                if (cast.portrait == null) cast.portrait = frames[0];
            }
        }

        // ---- メニュー ----

        void OpenMenu()
        {
            // Opening the menu also starts a slotless capture, so a manual save from it carries a
            // picture of the scene behind the menu.
            if (_menuOpen) return;
            _menuOpen = true;
            Ui.SetMenuOpen(_root, true, false);
            _confirmToTitle = false;
            _menuFocus = -1;
            ModalFx.Opened(MenuKey);
            StartCoroutine(CaptureShot()); // 手動セーブ用の写真
            MarkModalDirty();
        }

        /// <summary>
        /// Built once per screen and reused, so _toTitleItem and the button indices stay stable
        /// between frames.
        /// </summary>
        internal (string, Action)[] MenuItems() => _menuItems ??= BuildMenuItems();
        (string, Action)[] _menuItems;
        (string, Action)[] BuildMenuItems()
        {
            var items = new List<(string, Action)>
            {
                ("セーブ", () => CloseMenuThen(() => OpenSlots(true))),
                ("ロード", () => CloseMenuThen(() => OpenSlots(false))),
                ("設定", () => CloseMenuThen(() => OpenOverlay(ScreenOverlay.Settings))),
                ("操作説明", () => CloseMenuThen(() => OpenOverlay(ScreenOverlay.Help))),
            };
            _toTitleItem = items.Count;
            items.Add(("タイトルへ戻る", () =>
            {
                _confirmToTitle = true;
                ModalFx.Opened(ConfirmTitleKey);
                MarkModalDirty();
            }));
            items.Add(("閉じる", CloseMenu));
            return _menuItems = items.ToArray();
        }
        /// <summary>
        /// The close callback closes the confirm dialog first when it is open, otherwise the whole
        /// menu.
        /// </summary>
        internal void DrawMenu()
        {
            UiX.DropdownMenu(ModalRoot, _font, MenuKey,
                DialoguePanel.ControlPillsBottom, MenuItems(),
                () =>
                {
                    if (_confirmToTitle) CloseToTitleConfirm();
                    else CloseMenu();
                }, _menuFocus,
                12f, _menuButtons);
            if (_confirmToTitle) DrawToTitleConfirm();
        }
        void DrawToTitleConfirm()
        {
            // Key input for this dialog is handled in UpdateMenuInput, where Submit activates
            // _confirmButton.
            var page = ModalFx.Wrap(ModalRoot, ConfirmTitleKey, 0f, -1f, false);
            _confirmButton = UiX.Confirm(page, _font, "タイトルへ戻りますか？",
                "ここまでの内容はオートセーブに残ります。",
                "タイトルへ戻る", QuitToTitle, CloseToTitleConfirm, "やめる", false, 420f, 22f);
        }
        /// <summary>
        /// Ignored unless the dialog is open and not already closing; once closed, focus returns to
        /// the menu's "return to title" item.
        /// </summary>
        void CloseToTitleConfirm()
        {
            if (!_confirmToTitle || _confirmClosing) return;
            _confirmClosing = true;
            ModalFx.Close(ModalRoot, ConfirmTitleKey, () =>
            {
                _confirmToTitle = false;
                _confirmClosing = false;
                MarkModalDirty();
                UiReturnCue.Request(_root, "menu.item." + _toTitleItem);
            }, false);
        }

        void CloseMenu() => CloseMenuThen(null);
        /// <summary>
        /// Ignored unless the menu is open and not already closing. With no follow-up action, focus
        /// returns to the menu control; otherwise the action, such as opening the slots or an
        /// overlay, runs once the close finishes.
        /// </summary>
        void CloseMenuThen(Action completed)
        {
            if (!_menuOpen || _menuClosing) return;
            _menuClosing = true;
            Ui.SetMenuOpen(_root, false, false);
            ModalFx.Close(ModalRoot, MenuKey, () =>
            {
                _menuOpen = false;
                _menuClosing = false;
                MarkModalDirty();
                if (completed == null) UiReturnCue.Request(_root, "menu");
                completed?.Invoke();
            }, completed != null);
        }

        /// <summary>
        /// Wraps around: with 6 items, from -1 a move of -1 gives 5; from 5 a move of +1 gives
        /// (5+1+6)%6 = 0; from 0 a move of -1 gives (0-1+6)%6 = 5. Adding count keeps the sum
        /// non-negative for single steps.
        /// </summary>
        internal void MoveMenuFocus(int move)
        {
            int count = MenuItems().Length;
            _menuFocus = _menuFocus < 0 ? (move > 0 ? 0 : count - 1)
                                        : (_menuFocus + move + count) % count;
            for (int i = 0; i < _menuButtons.Count; i++)
                if (_menuButtons[i] != null) Ui.SetButtonFocused(_menuButtons[i], i == _menuFocus);
        }

        // ---- 更新 ----

        void Update()
        {
            // The order matters: each modal layer that handles input returns early, so the
            // dialogue text never reacts to the same key press.
            if (PrepareScreenFrame()) return;
            if (_preparationFailed) { HandleNavKeys(true, true); return; }
            if (_choiceTransition) return;
            if (_sectionPreparing)
            {
                _dialogue.AnimateWhilePreparing(Time.unscaledDeltaTime);
                return;
            }
            // Nothing advances behind the curtain, so lines do not run on while assets are still
            // loading.
            if (!_playing || !RevealReady) return; // 幕の内側では進行も止まる(放置で台詞が流れない)
            // Prefetch keeps refreshing even during a screen swap, before the swap check below
            // returns.
            RefreshPrefetchIfNeeded();
            if (ScreenTransitions.SwapBusy) return;
            if (_revealKick)
            {
                _revealKick = false;
                _dialogue.RestartLineAudio();
            }

            if (UpdateSlotsModal(true, true, OnSaveSlot, OnLoadSlot))
            { _dialogue.SuspendChrome(); return; }
            if (OverlayActive)
            {
                _dialogue.SuspendChrome(); _dialogue.ApplyCgDisplaySettings(); HandleOverlayInput();
                return; // 開いているあいだ、本文の入力は止まる
            }
            if (_menuOpen)
            { _dialogue.SuspendChrome(); UpdateMenuInput(); return; }
            // 共通ポーズ。入力だけでなく自動進行もここで止まる。
            if (ExplicitlyPaused) return;
            // Captured before UpdateFrame, so shortcuts stay off for a frame in which backlog, CG
            // menu, hidden UI or a fade was active at its start.
            bool chromeActive = _dialogue.BacklogOpen || _dialogue.CgMenuOpen ||
                                _dialogue.UiHidden || _dialogue.SceneFading;
            bool progressionPaused = _dialogue.ProgressionPaused;
            if (_dialogue.UpdateFrame().RequiresRebuild)
                MarkDirty();
            // Progression counts as paused if the panel was paused before or after its frame
            // update.
            progressionPaused |= _dialogue.ProgressionPaused;
            for (int loop = 0; loop < 2; loop++)
                PlayLoop(loop, _dialogue.LoopId(loop));
            // Automatic finishing is offered only when progression is not paused, the scene has no
            // end prompt and the last section's lines are done.
            var request = _dialogue.TakeHostRequest(
                !progressionPaused && _scene.noEndPrompt && AtSceneEnd,
                out int rollbackIndex);
            if (request == DialoguePanel.HostAction.Menu)
            {
                OpenMenu();
                return;
            }
            if (request == DialoguePanel.HostAction.Finish)
            {
                Finish();
                return;
            }
            if (request == DialoguePanel.HostAction.Backlog)
            {
                RollbackTo(rollbackIndex);
                return;
            }
            if (!chromeActive) HandleShortcuts();
            // Shortcuts or host requests may have ended the scene, so play is checked again before
            // advancing.
            if (!_playing) return;
            if (_menuOpen || progressionPaused) return;

            // 選択肢で次の章へ飛ぶ
            string jump = _dialogue.TakePendingJump();
            if (jump != null) { FollowChoiceJump(jump); return; }

            // 余韻(wait)の最中なら進める/送りで締めて送る。そうでなければ section.next で次の章へ。
            if (TickSectionWait()) return;
            if (_dialogue.Finished && _section != null && !string.IsNullOrEmpty(_section.next))
                BeginSection(_section.next);
        }

        /// <summary>選択肢の送り先へ飛ぶ。いまの節に <c>fadeOnChoice</c> があれば、
        /// 画面の切り替えを挟んでから飛ぶ。</summary>
        internal void FollowChoiceJump(string jump)
        {
            // Ignored while not playing, during a choice fade or during any screen swap, so a jump
            // cannot start twice.
            if (!_playing || _choiceTransition || ScreenTransitions.SwapBusy) return;
            CancelSectionWait();
            if (_section != null && _section.fadeOnChoice)
            {
                _choiceTransition = true;
                ScreenTransitions.SwapScreen(() =>
                {
                    _choiceTransition = false;
                    EnterSection(jump, fromChoice: true);
                });
                return;
            }
            EnterSection(jump, fromChoice: true);
        }

        void HandleShortcuts()
        {
            if (UiInput.Menu) OpenMenu();
        }
        /// <summary>
        /// While the confirm dialog is open, only Cancel and Submit reach it and the menu list does
        /// not move.
        /// </summary>
        void UpdateMenuInput()
        {
            bool back = UiInput.Cancel;
            bool submit = UiInput.Submit;
            if (_confirmToTitle) // 内ダイアログが開いている間は外(メニュー窓)の入力を動かさない
            {
                if (_confirmClosing) return;
                if (back) { CloseToTitleConfirm(); return; }
                if (submit) Ui.Activate(_confirmButton); // 既定の方(タイトルへ戻る)
                return;
            }
            if (back) { CloseMenu(); return; }
            if (_menuClosing) return;
            var items = MenuItems();
            int vert = UiInput.Vertical;
            if (vert != 0) { MoveMenuFocus(vert); return; }
            if (submit && _menuFocus >= 0 && _menuFocus < items.Length)
            {
                // Activating the drawn button keeps mouse and keyboard on the same code path; the
                // item's action runs directly only when no button exists for that index.
                if (_menuFocus < _menuButtons.Count) Ui.Activate(_menuButtons[_menuFocus]);
                else items[_menuFocus].Item2();
            }
        }

        /// <summary>wait 付きのセクションは、wait 秒だけ止めてから次の章へ送る(余韻を置く)。</summary>
        void BeginSection(string id)
        {
            // Example: a section with wait 1.5 is stored as pending with 1.5 seconds, and
            // TickSectionWait counts it down with unscaled time before entering it. Fast-forward
            // or reduced motion skips the wait.
            var section = _scene.Section(id);
            float wait = section != null ? section.wait : 0f;
            if (wait > 0f && !_dialogue.FastForwarding && !GameSettings.ReduceUiMotion)
            {
                _waitSectionId = id;
                _sectionWait = wait;
                return;
            }
            EnterSection(id);
        }
        /// <summary>
        /// Returns true while a wait is pending or has just been entered, so Update does not also
        /// follow section.next that frame. Fast-forward, reduced motion or a queued finish cuts the
        /// rest to zero.
        /// </summary>
        bool TickSectionWait()
        {
            if (string.IsNullOrEmpty(_waitSectionId)) return false;
            // 早送り・送り入力では残りを詰めて次の章へ
            if (_dialogue.FastForwarding || GameSettings.ReduceUiMotion ||
                _dialogue.TakeFinishQueued())
                _sectionWait = 0f;
            else
                _sectionWait -= Time.unscaledDeltaTime;
            if (_sectionWait > 0f) return true;
            string next = _waitSectionId;
            CancelSectionWait();
            EnterSection(next);
            return true;
        }
        void CancelSectionWait()
        {
            _waitSectionId = null;
            _sectionWait = 0f;
        }

        /// <summary>
        /// Before reveal the section is entered immediately, since whole-scene preparation is still
        /// pending. A second call during a warm-up is dropped; otherwise a guarded warm-up runs and
        /// does the switch when done.
        /// </summary>
        void EnterSection(string id, bool fromChoice = false)
        {
            if (!RevealReady)
            {
                EnterPreparedSection(id, fromChoice);
                return;
            }
            if (_sectionPreparing)
                return;
            _sectionPreparing = true;
            _sectionPreparation = new OwnedRoutine(PrepareSection(id, fromChoice));
            StartCoroutine(GuardAssetPreparation(_sectionPreparation));
        }
        /// <summary>
        /// previousIndex is -1 when the timeline is still empty. A section that playback cannot
        /// enter, or that the panel has nothing to present for, is logged as empty and ends the
        /// scene. On success the autosave slot is written, system data flushed, and a thumbnail
        /// taken for slot 0.
        /// </summary>
        void EnterPreparedSection(string id, bool fromChoice)
        {
            if (_scene.Section(id) == null) { Debug.LogError($"[Adv] セクションが見つからない: {_scene.id}/{id}"); EndScene(); return; }
            int previousIndex = _playback.Timeline.Lines.Count == 0
                ? -1 : _playback.Timeline.Index;
            if (!_playback.EnterSection(id, fromChoice))
            {
                Debug.LogError($"[Adv] 空のセクション: {_scene.id}/{id}");
                EndScene(); return;
            }
            _sectionState = _playback.State;
            RefreshPrefetchPlan();

            ApplyPanelExtras();
            if (_dialogue.PresentContinuation(previousIndex, out bool needsRebuild))
            {
                if (needsRebuild) MarkDirty();
                SaveStore.WriteGameSlotAsync(SaveStore.AutoSlot, CaptureGameSave()); // オートセーブ(再描画しない)
                SaveStore.FlushSystemAsync(false);
                StartCoroutine(CaptureShot(0)); // タイトルの窓はこの章の写真になる
            }
            else { Debug.LogError($"[Adv] 空のセクション: {_scene.id}/{id}"); EndScene(); }
        }

        /// <summary>
        /// Called after every section change and after art binding, so the panel's flags, opponent
        /// standee and BGM follow the current section state.
        /// </summary>
        void ApplyPanelExtras()
        {
            _dialogue.HidePlayerPortrait = _scene.player.portrait == null && _scene.player.frames == null;
            _dialogue.ForceBottomWindow = _scene.bottomWindow;
            // Click-to-finish applies only in the last section of a scene without an end prompt,
            // where no end button is drawn.
            _dialogue.ClickToFinish = _scene.noEndPrompt && _section != null && string.IsNullOrEmpty(_section.next);
            if (!string.IsNullOrEmpty(_sectionState.StandeeId))
            {
                if (RevealReady)
                    Art.BindStandeeOrLoad(_sectionState.StandeeId, out _sectionState.Standee, out _sectionState.StandeeFrames);
                else
                    Art.BindCachedStandee(_sectionState.StandeeId, out _sectionState.Standee, out _sectionState.StandeeFrames);
            }
            _dialogue.SetOppStandee(_sectionState.Standee, _sectionState.StandeeFrames);
            Bgm.Play(_sectionState.Bgm, 1.2f);
        }

        /// <summary>
        /// Shared teardown for both ways of leaving the scene; system data is flushed at once
        /// instead of deferred.
        /// </summary>
        void CloseScene()
        {
            _sectionPreparation?.Dispose();
            _sectionPreparation = null;
            _sectionPreparing = false;
            _playing = false;
            CancelSectionWait();
            _dialogue.StopLineAudio();
            SaveStore.FlushSystemAsync(true); // シーンを出る時は直ちに書く
        }

        /// <summary>
        /// Does nothing while the failure view is up, or when the scene is neither playing nor
        /// holding an end callback. Within a flow step, a Complete that returns false or throws
        /// keeps the scene open; otherwise the scene is marked as leaving and closed, and the end
        /// callback runs only outside a flow step.
        /// </summary>
        void EndScene()
        {
            if (_preparationFailed)
                return;
            if (!_playing && _onSceneEnd == null)
                return;
            if (StepContext != null)
            {
                try
                {
                    if (!StepContext.Complete(_flowResult?.Invoke(BuildSave()) ??
                        GameStepResult.Done("done", null)))
                        return;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    UiX.Toast("会話の結果を確定できませんでした。");
                    return;
                }
            }
            _leaving = true;
            CloseScene();
            var next = _onSceneEnd;
            _onSceneEnd = null;
            if (StepContext == null) next?.Invoke();
        }

        /// <summary>
        /// True only when the panel has finished the lines of a section that has no next.
        /// </summary>
        bool AtSceneEnd => _dialogue.Finished && _section != null && string.IsNullOrEmpty(_section.next);

        private void Finish()
        {
            EndScene();
        }

        /// <summary>いまの状態をオートセーブへ残してからタイトルへ戻る。</summary>
        void QuitToTitle()
        {
            // The autosave write is synchronous and must succeed before leaving; on failure the
            // error is shown and the player stays in the scene. _onSceneEnd is cleared so going to
            // the title never fires the scene-end callback.
            if (ScreenTransitions.SwapBusy) return;
            if (!SaveStore.WriteGameSlot(SaveStore.AutoSlot, CaptureGameSave(), _lastShot))
            { UiX.Toast(SaveStore.LastError); return; }
            UiX.Toast("ここまでをオートセーブしました");
            _menuOpen = false;
            _confirmToTitle = false;
            _onSceneEnd = null;
            CloseScene();
            _leaving = true;
            AdvProduct.ToTitle(gameObject);
        }

        /// <summary>
        /// Flushes asynchronously when the global runtime still exists, and synchronously when it
        /// is already gone.
        /// </summary>
        protected override void OnDestroy()
        {
            _assets?.Dispose();
            _sectionPreparation?.Dispose();
            if (GlobalRuntime.Instance != null) SaveStore.FlushSystemAsync(true);
            else SaveStore.FlushSystem(true);
            base.OnDestroy();
        }

        /// <summary>
        /// Stops everything CloseScene stops and also disposes the asset preparation and drops the
        /// end callback, so nothing resumes or fires once gameplay stops.
        /// </summary>
        protected override void OnGameplayStopped()
        {
            _sectionPreparation?.Dispose();
            _sectionPreparation = null;
            _sectionPreparing = false;
            _playing = false;
            _onSceneEnd = null;
            CancelSectionWait();
            _dialogue.StopLineAudio();
            _assets?.Dispose();
        }
    }
}
