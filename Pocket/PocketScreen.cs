/*
 * Base for gameplay screens that derives one running or paused state from several sources: the
 * stop flag, being ScreenActivity's current screen, explicit pause leases, leaving, overlays, the
 * save-slot window and subclass pauses. RefreshPauseState turns changes in that state into single
 * OnGameplayPaused or OnGameplayResumed calls, and it gates input while a lease is held.
 * BeginScreen sets up the entrance key. After that, subclasses call UpdateCommon or
 * PrepareScreenFrame each frame and skip their own work when it returns true. StopGameplay is
 * terminal: it releases the sound, art and warmup leases, and the screen cannot be activated
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
namespace Pocket
{
    public abstract class PocketScreen : UiScreen
    {
        /// <summary>
        /// Set once by StopGameplay and never cleared; ActivateGameplay throws for a screen with
        /// this set.
        /// </summary>
        bool _stopped;
        /// <summary>
        /// Number of outstanding PauseGameplay leases; each lease decrements it at most once.
        /// </summary>
        int _pauseCount;
        /// <summary>
        /// Last pause state reported to subclasses, so the pause and resume hooks fire only when
        /// the state actually changes.
        /// </summary>
        bool _pauseNotified;
        /// <summary>
        /// Added lazily to the parent of _root the first time a pause lease exists, then toggled
        /// rather than removed.
        /// </summary>
        CanvasGroup _pauseInputGate;
        LoopSe.Lease _loopLease;
        IDisposable _artLease;
        OwnedRoutine _hubWarmup;
        /// <summary>退場演出中。Esc・保存・二重退場を止める。</summary>
        protected bool _leaving;
        protected bool _slotsOpen;
        protected internal string _entKey;   // BeginScreenが植える、画面ごとに一意
        bool _entranceDrawn; // 初回の描画では出現演出を進めない
        /// <summary>
        /// Set once the entrance has been started or explicitly completed; after that
        /// ArmEntranceOnce does nothing.
        /// </summary>
        bool _entranceArmed;
        /// <summary>
        /// Guards CloseSlots against a second close while the close animation is still running.
        /// </summary>
        bool _slotsClosing;
        public GameStepContext StepContext { get; private set; }
        public virtual bool ReadyToReveal => true;
        public virtual bool CountsPlayTime => false;
        /// <summary>フィールド等、シーン側が待機しているため時間を進めない状態。</summary>
        protected virtual bool LocalGameplayPaused => false;
        /// <summary>
        /// Any one reason pauses. A busy screen swap is not part of this property;
        /// RefreshPauseState adds it only for the hooks.
        /// </summary>
        public bool GameplayPaused => _stopped || !isActiveAndEnabled ||
                                      ScreenActivity.Current != this || _pauseCount > 0 || _leaving ||
                                      OverlayActive || _slotsOpen || LocalGameplayPaused;
        /// <summary>
        /// Unlike GameplayPaused, this does not look at isActiveAndEnabled or _leaving.
        /// </summary>
        internal bool CanCompleteStep => !_stopped && ScreenActivity.Current == this && _pauseCount == 0 &&
                                         !OverlayActive && !_slotsOpen && !LocalGameplayPaused;
        protected bool ExplicitlyPaused => _pauseCount > 0;

        internal void AttachStep(GameStepContext context)
        {
            StepContext = context;
            ActivateGameplay();
        }

        protected void ActivateGameplay()
        {
            // StopGameplay has already released this screen's activity and leases, so reuse is
            // rejected.
            if (_stopped) throw new InvalidOperationException("終了済みの画面は再利用できません。");
            ScreenActivity.Activate(this);
            // The loop sound lease is acquired only once, so activating again (AttachStep after
            // BeginScreen) does not take a second lease.
            _loopLease ??= LoopSe.Acquire();
        }
        protected void PlayLoop(int channel, string id)
        {
            _loopLease?.Play(channel, id, 0.8f);
        }

        sealed class PauseLease : IDisposable
        {
            PocketScreen _owner;
            public PauseLease(PocketScreen owner) => _owner = owner;
            public void Dispose()
            {
                // Nulling the owner turns a second Dispose into a no-op, so one lease never lowers
                // the count twice.
                var owner = _owner;
                _owner = null;
                if (owner == null) return;
                owner._pauseCount--;
                // After StopGameplay the count still drops, but no gate change or resume hook
                // follows.
                if (!owner._stopped) owner.RefreshPauseState();
            }
        }

        /// <summary>特定タスクの完了まで明示的に止める短い停止。</summary>
        public IDisposable PauseGameplay()
        {
            // This is a count, not a flag, so nested pauses resume only when every lease is
            // disposed. For example, with two leases, disposing one leaves the count at 1 and
            // gameplay paused.
            _pauseCount++;
            RefreshPauseState();
            return new PauseLease(this);
        }

        protected virtual void OnGameplayPaused() { }
        protected virtual void OnGameplayResumed() { }
        protected virtual void OnGameplayStopped() { }

        internal void RefreshPauseState()
        {
            // The gate is added only once a lease exists and the UI root has been built.
            if (_pauseCount > 0 && _pauseInputGate == null && _root != null)
                _pauseInputGate = _root.parent.gameObject.AddComponent<CanvasGroup>();
            bool allow = _pauseCount == 0 && !_stopped;
            if (_pauseInputGate != null && _pauseInputGate.interactable != allow)
                _pauseInputGate.interactable = _pauseInputGate.blocksRaycasts = allow;
            // A busy screen swap counts as paused for the hooks, even though GameplayPaused
            // ignores it.
            bool paused = GameplayPaused || ScreenTransitions.SwapBusy;
            // Once stopped, no more pause or resume hooks are sent; OnGameplayStopped is the last
            // call.
            if (_stopped || paused == _pauseNotified) return;
            _pauseNotified = paused;
            if (paused) OnGameplayPaused(); else OnGameplayResumed();
        }

        /// <summary>終了時に進行を止める。</summary>
        public void StopGameplay()
        {
            if (_stopped) return;
            _stopped = true;
            // Setting _leaving as well makes PrepareScreenFrame and LeaveWith treat the screen as
            // already exiting.
            _leaving = true;
            ScreenActivity.Release(this);
            _loopLease?.Dispose();
            _loopLease = null;
            StopAllCoroutines();
            _hubWarmup?.Dispose();
            _hubWarmup = null;
            _artLease?.Dispose();
            _artLease = null;
            if (_root != null)
            {
                // GetComponentInParent searches this object and its ancestors, so this disables
                // pointer input for the canvas holding the screen.
                var raycaster = _root.GetComponentInParent<GraphicRaycaster>();
                if (raycaster != null) raycaster.enabled = false;
            }
            OnGameplayStopped();
        }
        // 保存面。Dialogue以外のstepもここを専用実装へ差し替える。
        protected virtual AdvSaveData CaptureDialogue() => null;
        protected virtual GameStateData CaptureStepState() => null;
        public GameSaveData CaptureGameSave()
        {
            // Without a step context only the dialogue part is captured, and CaptureStepState is
            // not called.
            return StepContext != null
                ? StepContext.Capture(CaptureDialogue(), CaptureStepState())
                : GameSaveData.FromDialogue(CaptureDialogue());
        }
        // 描いている間だけ立ち絵を守る
        protected void ProtectArt(IEnumerable<string> paths)
        {
            // The new protection is taken before the old lease is released, so the screen always
            // holds a lease.
            var next = Art.ProtectPaths(paths);
            _artLease?.Dispose();
            _artLease = next;
        }

        protected override void OnDestroy()
        {
            StopGameplay();
            _hubWarmup?.Dispose();
            _artLease?.Dispose();
            // Drops the entrance key registered by BeginScreen.
            ModalFx.Forget(_entKey);
            base.OnDestroy();
        }

        protected void BeginScreen(string entKeyPrefix, bool nav = true)
        {
            // Activation comes first, so a stopped screen throws before anything is built.
            ActivateGameplay();
            EnsureBuilt();
            keyboardNav = nav;
            _entKey = entKeyPrefix + "." + GetInstanceID(); // 画面ごと・生成順で一意
            ModalFx.Pending(_entKey); // 出現前の対象として先に登録する
            MarkDirty();
            // Applies the input gate and the pause notification now rather than on the first
            // frame.
            RefreshPauseState();
        }
        // 各画面の描画前に呼ぶ:立ち絵を守り、先読みを始める。
        protected void PrepareScreenArt(IEnumerable<string> paths, IEnumerator warmup)
        {
            ProtectArt(paths);
            _hubWarmup?.Dispose();
            // The previous warmup is disposed first, so the screen owns at most one warmup
            // routine.
            _hubWarmup = warmup == null ? null : new OwnedRoutine(warmup);
            if (_hubWarmup != null) StartCoroutine(_hubWarmup);
        }
        // 行ごとに遅らせて出現させる要素の枠を返す。
        protected Transform EntranceSlot(int row, float extraDelaySec = 0f) =>
            ModalFx.Wrap(_root, _entKey,
                extraDelaySec + row * UxTuning.EntranceStaggerSec, UxTuning.EntranceInSec);
        // 子がない等でSlotを作らない構築では、この明示的な完了だけを唯一の契約にする。
        protected void CompleteEntrance()
        {
            // Setting both flags makes ArmEntranceOnce return early, so the entrance is not opened
            // a second time.
            _entranceArmed = _entranceDrawn = true;
            ModalFx.Complete(_entKey);
            ModalFx.RefreshTimeline(_root, _entKey);
        }
        void ArmEntranceOnce()
        {
            // Without a key (before BeginScreen) there is nothing to arm.
            if (_entranceArmed || string.IsNullOrEmpty(_entKey))
                return;
            // This runs from PrepareScreenFrame, so arming happens on the second frame at the
            // earliest.
            if (!_entranceDrawn)
            {
                _entranceDrawn = true;
                return;
            }
            // During a screen swap the entrance waits, unless the transition is in its reveal
            // phase.
            if (TransitionBusy && !ScreenTransitions.Revealing) return;
            _entranceArmed = true;
            ModalFx.Opened(_entKey);
            ModalFx.RefreshTimeline(_root, _entKey);
        }
        /// <summary>通常画面の共通入力。trueなら子クラスはその回を終える。</summary>
        protected bool UpdateCommon(bool allowSave = false,
            Action<int> onSave = null, Action<int> onLoad = null,
            bool confirmLoad = false)
        {
            // Order matters. Frame preparation comes first, then the overlay, then the slot
            // window, and each stage claims the frame before later stages see input.
            if (PrepareScreenFrame()) return true;
            if (OverlayActive) { HandleOverlayInput(); return true; }
            // Returns true while the slot window is open or the subclass reports a local pause, so
            // the subclass skips its own input.
            return UpdateSlotsModal(allowSave, confirmLoad, onSave, onLoad) ||
                LocalGameplayPaused;
        }

        /// <summary>毎フレームの共通前処理。退場中・非Active・停止中・遷移中はtrueを返す。</summary>
        protected bool PrepareScreenFrame()
        {
            RebuildIfDirty();
            RefreshPauseState();
            ArmEntranceOnce();
            // The rebuild, pause refresh and entrance steps above still run while leaving, so
            // those stay current during the exit.
            if (_leaving) return true;
            if (_stopped || ScreenActivity.Current != this || _pauseCount > 0)
                return true;
            // A screen swap in progress decides the result only when nothing else blocks.
            return TransitionBusy;
        }

        protected static bool TransitionBusy => ScreenTransitions.SwapBusy;

        protected bool Leave(Action spawn) => LeaveWith(ScreenTransitions.SwapScreen, spawn);
        protected bool LeaveCrossfade(Action spawn) =>
            LeaveWith(ScreenTransitions.CrossfadeScreen, spawn);

        bool LeaveWith(Func<Action, bool> transition, Action spawn)
        {
            if (_leaving) return false;
            // The transition may refuse, and then nothing changes. On success its callback later
            // spawns the next screen and then destroys this one.
            if (!transition(() => { spawn(); Destroy(gameObject); })) return false;
            // This is set only after the transition accepts, so a refused leave keeps the screen
            // usable.
            _leaving = true;
            return true;
        }

        // === セーブスロットの窓 ===
        protected SaveSlotsUi Slots { get; private set; }
        // 「セーブ可」の窓を開く。
        protected void OpenSlots() => OpenSlots(true);
        protected void OpenSlots(bool saving)
        {
            _slotsOpen = true;
            Slots = new SaveSlotsUi(saving);
            // The slot window animates under the shared key "slots", not under this screen's
            // entrance key.
            ModalFx.Opened("slots");
            MarkModalDirty();
        }
        // 窓を閉じた直後に、呼出し画面のカーソルを戻す先。
        protected virtual string SlotsReturnCueId => "menu";

        protected void CloseSlots()
        {
            if (_slotsClosing) return;
            _slotsClosing = true;
            // Slots is reset at once, but it becomes null only when the close animation finishes.
            Slots?.Reset();
            ModalFx.Close(ModalRoot, "slots", () =>
            {
                _slotsOpen = false; _slotsClosing = false; Slots = null; MarkModalDirty();
                // Puts the cursor back on the element named by SlotsReturnCueId after the window
                // is gone.
                UiReturnCue.Request(_root, SlotsReturnCueId);
            });
        }

        protected bool UpdateSlotsModal(bool allowSave, bool confirmLoad,
            Action<int> onSave, Action<int> onLoad)
        {
            if (!_slotsOpen || Slots == null) return false;
            // While closing, input is swallowed and not forwarded to the window.
            if (_slotsClosing) return true;
            if (UiInput.Cancel)
            {
                // Escape is first offered to the window to consume; the window closes only if it
                // declines.
                if (!Slots.ConsumeEscape(MarkModalDirty)) CloseSlots();
            }
            else
            {
                Slots.UpdateInput(MarkModalDirty);
            }
            return true;
        }

        protected void DrawSlotsModal(bool allowSave,
            Action<int> onSave, Action<int> onLoad, bool confirmLoad = false)
        {
            if (!_slotsOpen || Slots == null) return;
            // CloseSlots is handed to the window as its close action, so closing from inside it
            // uses the same guarded path.
            Slots.Draw(ModalRoot, _font, allowSave, onSave, onLoad,
                CloseSlots, MarkModalDirty, confirmLoad);
        }

        protected override void DrawHelpOverlay(Transform root, int page,
            Action<int> setPage, Action close)
            => AdvProduct.DrawHelp(root, _font, close);
    }
}
