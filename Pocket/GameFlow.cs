/*
 * Declares a game's progression as named steps, each with a screen factory, an entry action, an
 * optional state reducer and a map from outcome strings to next step ids. It also runs that
 * declaration. GameFlowDefinition checks the step graph when built, and Inspect reports
 * reachability and content problems. GameFlowSession holds an immutable progress record and
 * produces a fresh session for each completed step. GameFlowRuntime ties a session to the live
 * screen through a GameStepContext. It autosaves checkpoint steps before every transition and
 * rejects completions from stale contexts. Progress, state and results are copied at each
 * boundary, so a holder of one copy cannot alter another.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using Dlg = QuareTor.Dialogue;
using Ui = QuareTor.UI.Ui;

namespace Pocket {
	/// <summary>終了結果から次段階の識別子への対応。</summary>
	public sealed class GameFlowExit {
		public readonly string Outcome;
		public readonly string Next;
		public GameFlowExit(string outcome, string next) { Outcome = outcome; Next = next; }
	}

	/// <summary>
	/// 進行の一段階。画面の構築、終了結果の変換、行き先を束ねる。ここでは
	/// 画面遷移や物語分岐を実行せず、登録済みの宣言だけを扱う。
	/// </summary>
	public sealed class GameFlowStep {
		public readonly string Id, Kind, Label;
		public readonly Func<PocketScreen> Factory;
		public readonly Action<PocketScreen, GameStepContext> Enter;
		public readonly Func<GameStateData, GameStepResult, GameStateData> Reduce;
		public readonly Func<GameSaveData, string> ValidateRestore;
		public readonly bool Checkpoint;
		internal readonly string[] RequiredOutcomes;
		internal Func<string> ValidateContent;
		internal readonly Dictionary<string, string> Exits =
			new Dictionary<string, string>(StringComparer.Ordinal);

		public GameFlowStep(string id, string kind, string label,
			Func<PocketScreen> factory, GameFlowExit[] exits,
			Action<PocketScreen, GameStepContext> enter = null,
			Func<GameStateData, GameStepResult, GameStateData> reduce = null,
			Func<GameSaveData, string> validateRestore = null,
			bool checkpoint = true,
			string[] requiredOutcomes = null) {
			// Beyond the id and kind, the constructor rejects a null factory, a null or blank
			// exit, and a duplicate outcome, so Exits maps each outcome to exactly one next id.
			if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(kind))
				throw new ArgumentException("段階のIDと種類が必要です。");
			Id = id;
			Kind = kind;
			Label = label;
			Factory = factory ?? throw new ArgumentNullException(nameof(factory));
			Enter = enter;
			Reduce = reduce;
			ValidateRestore = validateRestore;
			Checkpoint = checkpoint;
			RequiredOutcomes = requiredOutcomes == null
				? Array.Empty<string>() : (string[])requiredOutcomes.Clone();
			foreach (var exit in exits ?? Array.Empty<GameFlowExit>()) {
				if (exit == null || string.IsNullOrWhiteSpace(exit.Outcome)
					|| string.IsNullOrWhiteSpace(exit.Next)
					|| Exits.ContainsKey(exit.Outcome))
					throw new ArgumentException("終了結果と行き先の登録が不正です: " + id);
				Exits.Add(exit.Outcome, exit.Next);
			}
		}

		public static GameFlowStep Dialogue(string id, string label, string sceneId,
			Func<AdvScene> make, params GameFlowExit[] exits) {
			return DialogueWithResult(id, label, sceneId, make, null, null, exits);
		}

		public static GameFlowStep DialogueWithResult(string id, string label,
			string sceneId, Func<AdvScene> make,
			Func<AdvSaveData, GameStepResult> result,
			Func<GameStateData, GameStepResult, GameStateData> reduce,
			params GameFlowExit[] exits) {
			// Builds a "dialogue" step: the factory makes an empty AdvScreen, and the entry
			// delegate loads the script and plays it, passing any restored dialogue save.
			return new GameFlowStep(id, "dialogue", label, delegate {
				return new GameObject("AdvScreen").AddComponent<AdvScreen>();
			}, exits, delegate (PocketScreen screen, GameStepContext context) {
				var scene = make();
				if (scene == null || scene.Section(scene.entry) == null)
					throw new InvalidOperationException("脚本を開始できません: " + id);
				// The scene id must equal the registered sceneId; ValidateRestore relies on the
				// same id to match saved dialogue to this step.
				if (scene.id != sceneId)
					throw new InvalidOperationException("脚本IDが登録と異なります: " + id);
				((AdvScreen)screen).Play(scene, null, context.Restore?.dialogue, result);
			}, reduce, delegate (GameSaveData save) {
				return save.dialogue != null && save.dialogue.sceneId != sceneId
					? "セーブの会話と進行段階が一致しません。" : null;
			}, requiredOutcomes: result == null ? new[] { "done" } : null) {
				ValidateContent = delegate {
					var scene = make();
					if (scene == null || scene.id != sceneId
						|| scene.Section(scene.entry)?.lines == null)
						return "脚本IDまたは開始セクションが不正です。";
					// A scriptRevision of 0 or less skips the line and choice id check.
					return scene.scriptRevision <= 0
						|| AdvScriptIdentity.Validate(scene)
						? null : "脚本の行・選択肢IDが欠落または重複しています。";
				}
			};
		}
	}

	/// <summary>進行定義。生成元は開始段階と行き先だけを間接参照できる。</summary>
	public sealed class GameFlowDefinition {
		public readonly string Id, Entry;
		readonly Dictionary<string, GameFlowStep> _steps =
			new Dictionary<string, GameFlowStep>(StringComparer.Ordinal);
		readonly Func<GameStateData, string> _validateState;

		public GameFlowDefinition(string id, string entry, params GameFlowStep[] steps)
			: this(id, entry, null, steps) { }

		public GameFlowDefinition(string id, string entry,
			Func<GameStateData, string> validateState, params GameFlowStep[] steps) {
			if (string.IsNullOrWhiteSpace(id))
				throw new ArgumentException("進行定義のIDが必要です。");
			Id = id;
			Entry = entry;
			_validateState = validateState;
			foreach (var step in steps ?? Array.Empty<GameFlowStep>()) {
				if (step == null || _steps.ContainsKey(step.Id))
					throw new ArgumentException("段階の重複または空の登録があります。");
				_steps.Add(step.Id, step);
			}
			// Construction fails unless the entry and every exit target exist, so any id reached
			// from the entry is a key in _steps.
			if (Find(entry) == null)
				throw new ArgumentException("開始段階がありません: " + entry);
			foreach (var step in _steps.Values) foreach (var next in step.Exits.Values)
				if (Find(next) == null)
					throw new ArgumentException("行き先がありません: " + step.Id + " → " + next);
		}

		public GameFlowStep Find(string id) =>
			id != null && _steps.TryGetValue(id, out var step) ? step : null;
		/// <summary>
		/// 開始段階（と追加の開始段階）からの到達性、終了結果の行き先の登録、
		/// 各段階の内容検証を行い、見つかった問題を段階IDつきで返す。
		/// </summary>
		public IReadOnlyList<GameFlowIssue> Inspect(bool validateContent = true,
			params string[] additionalEntries) {
			var issues = new List<GameFlowIssue>();
			var reachable = new HashSet<string>(StringComparer.Ordinal);
			var pending = new Queue<string>();
			pending.Enqueue(Entry);
			// Unknown extra entries are reported and not enqueued, which keeps the _steps[id]
			// lookup below from throwing.
			foreach (var entry in additionalEntries ?? Array.Empty<string>()) {
				if (Find(entry) == null)
					issues.Add(new GameFlowIssue(entry, true, "追加の開始段階がありません。"));
				else pending.Enqueue(entry);
			}
			while (pending.Count > 0) {
				var id = pending.Dequeue();
				// HashSet.Add returns false for an id already visited, which stops cycles between
				// steps.
				if (!reachable.Add(id)) continue;
				foreach (var nextId in _steps[id].Exits.Values) pending.Enqueue(nextId);
			}
			foreach (var step in _steps.Values) {
				if (!reachable.Contains(step.Id))
					issues.Add(new GameFlowIssue(step.Id, false, "開始点から到達できません。"));
				// Unreachable steps and checkpoint steps with no exits, other than kind
				// "terminal", are warnings (IsError false). Missing required outcomes and content
				// failures are errors.
				if (step.Exits.Count == 0 && step.Checkpoint && step.Kind != "terminal")
					issues.Add(new GameFlowIssue(step.Id, false,
						"終了結果の行き先がありません。終端なら種類をterminalにしてください。"));
				foreach (var requiredOutcome in step.RequiredOutcomes)
					if (string.IsNullOrWhiteSpace(requiredOutcome)
						|| !step.Exits.ContainsKey(requiredOutcome))
						issues.Add(new GameFlowIssue(step.Id, true,
							"結果の行き先が未登録です: " + requiredOutcome));
				if (validateContent && step.ValidateContent != null) {
					try {
						var error = step.ValidateContent();
						if (error != null) issues.Add(new GameFlowIssue(step.Id, true, error));
					} catch (Exception error) {
						issues.Add(new GameFlowIssue(step.Id, true,
							"脚本の検証に失敗しました: " + error.Message));
					}
				}
			}
			return issues.AsReadOnly();
		}

		public string Validate(GameSaveData save) {
			// gameVersion must be exactly 1. The checks run in this order: save format, then flow
			// id and step, then data versions, then state and step validators.
			if (save == null || save.gameVersion != 1) return "セーブの形式に対応していません。";
			var progress = save.progress;
			var step = Find(progress?.stepId);
			if (progress == null || progress.flowId != Id || progress.visit < 1
				|| step == null || step.Kind != progress.stepKind)
				return "このセーブの進行段階が見つかりません。";
			// && binds tighter than ||, so each half of this check applies its version test only
			// when that object is present.
			if (save.stepState != null && save.stepState.version < 1
				|| progress.lastResult?.data != null && progress.lastResult.data.version < 1)
				return "進行状態の版が不正です。";
			// The step validator gets a copy, so it cannot change the save being loaded.
			return ValidateState(progress.state) ?? step.ValidateRestore?.Invoke(save.Copy());
		}

		internal string ValidateState(GameStateData state) {
			// A null state is accepted and still passed to the definition's validator; only a
			// present state with version below 1 is rejected here.
			return state == null || state.version >= 1
				? _validateState?.Invoke(state?.Copy()) : "進行状態の版が不正です。";
		}
	}

	/// <summary>進行定義の落とし穴または画面構築エラー。継続可能なものは警告。</summary>
	public sealed class GameFlowIssue {
		public string StepId { get; }
		public bool IsError { get; }
		public string Message { get; }
		internal GameFlowIssue(string stepId, bool isError, string message) {
			StepId = stepId;
			IsError = isError;
			Message = message;
		}
		public override string ToString() =>
			(IsError ? "エラー" : "注意") + " [" + StepId + "] " + Message;
	}

	/// <summary>画面へ渡す、現在の進行段階についての読み取り専用の文脈。</summary>
	public sealed class GameStepContext {
		readonly GameFlowRuntime _owner;
		readonly GameProgressData _entry;
		readonly GameSaveData _restore;
		public GameSaveData Restore => _restore?.Copy();
		public GameStateData State => _entry.state?.Copy();
		public GameStepResult LastResult => _entry.lastResult?.Copy();

		internal GameStepContext(GameFlowRuntime owner, GameSaveData restore) {
			_owner = owner;
			// Session.Progress returns a copy, so the context keeps the step and visit number from
			// when the screen was mounted even after the session moves on.
			_entry = owner.Session.Progress;
			_restore = restore?.Copy();
		}

		public bool Complete(GameStepResult result) =>
			_owner.Complete(this, _entry.visit, result);

		internal GameSaveData Capture(AdvSaveData dialogue, GameStateData state) {
			// Returns null instead of a save when this context is no longer the live one.
			return _owner.Accepts(this)
				? _owner.Session.Capture(AdvProduct.Definition.Id, dialogue, state) : null;
		}
	}

	/// <summary>画面と段階の生存を結ぶ状態機械。遷移の全体進行表は作らない。</summary>
	public sealed class GameFlowRuntime {
		public static GameFlowRuntime Current { get; private set; }
		bool _transitioning;
		public GameFlowSession Session { get; private set; }
		public PocketScreen Screen { get; private set; }
		internal GameStepContext Context { get; private set; }

		/// <summary>
		/// All conditions must hold: this runtime is current, the context is the one it mounted, no
		/// transition is pending, and the live screen is this runtime's screen and carries this
		/// context. A context from a replaced screen therefore fails.
		/// </summary>
		internal bool Accepts(GameStepContext context) =>
			ReferenceEquals(Current, this) && ReferenceEquals(Context, context)
			&& !_transitioning && Screen != null
			&& ReferenceEquals(ScreenActivity.Current, Screen)
			&& ReferenceEquals(Screen.StepContext, context);

		GameFlowRuntime(GameFlowSession session) { Session = session; }

		public static bool Start(GameFlowDefinition definition, GameObject from,
			string entry = null, GameStateData state = null, bool near = false)
			=> Launch(new GameFlowSession(definition, entry, state), from, null, near);

		public static string Load(GameFlowDefinition definition, GameSaveData save,
			GameObject from) {
			save = save?.Copy();
			// The save is copied before validation, so checks and the session use a snapshot the
			// caller cannot change.
			var error = SaveStore.ValidateForLoad(save);
			if (error != null) return error;
			if (save?.productId != AdvProduct.Definition.Id)
				return "別の作品のセーブです。";
			GameFlowSession session;
			// An ArgumentException from session validation already carries a message for the
			// player. Any other exception is logged and replaced by a generic message.
			try { session = new GameFlowSession(definition, save); }
			catch (ArgumentException invalid) { return invalid.Message; }
			catch (Exception failure) {
				Debug.LogWarning($"[Flow] 復元する状態が不正です: {failure.Message}");
				return "セーブの進行状態を読み込めませんでした。";
			}
			if (ScreenTransitions.SwapBusy) return "画面を切り替えている途中です。";
			return Launch(session, from, save) ? null
				: SaveStore.LastError ?? "画面を切り替えられませんでした。";
		}

		static bool Launch(GameFlowSession session, GameObject from,
			GameSaveData restore, bool near = false) {
			if (ScreenTransitions.SwapBusy) return false;
			var previous = Current;
			var next = new GameFlowRuntime(session);
			// Checkpoint steps autosave before any screen changes. On a load the incoming save is
			// written as is; otherwise a fresh capture is written. If the write fails, the launch
			// stops with a toast and the current screen stays.
			if (session.Step.Checkpoint && !SaveStore.WriteGameSlot(SaveStore.AutoSlot,
				restore ?? session.Capture(AdvProduct.Definition.Id))) {
				UiX.Toast(SaveStore.LastError);
				return false;
			}
			// near uses a crossfade; otherwise a dialogue step uses the scene-style swap and any
			// other step the plain swap. Each callback stops the current runtime, destroys the
			// caller's object, installs the new runtime and mounts it.
			var swapped = near
				? ScreenTransitions.CrossfadeScreen(() => {
					Current?.Stop();
					StopObject(from);
					Current = next;
					next.Mount(restore);
				})
				: session.Step.Kind == "dialogue"
				? ScreenTransitions.SwapScreenScene(() => {
					Current?.Stop();
					StopObject(from);
					Current = next;
					next.Mount(restore);
				}, () => next.Screen == null || next.Screen.ReadyToReveal)
				: ScreenTransitions.SwapScreen(() => {
					Current?.Stop();
					StopObject(from);
					Current = next;
					next.Mount(restore);
				}, () => next.Screen == null || next.Screen.ReadyToReveal);
			// If the swap has started but its callback has not run yet, the old runtime is marked
			// as transitioning, so its contexts cannot complete a step meanwhile.
			if (swapped && !ReferenceEquals(Current, next) && previous != null) previous._transitioning = true;
			return swapped;
		}

		internal bool Complete(GameStepContext context, long visit, GameStepResult result) {
			if (!Accepts(context) || ScreenTransitions.SwapBusy) return false;
			if (Screen == null || !Screen.CanCompleteStep) return false;
			GameFlowSession next;
			try {
				// Session.Complete returns null for a stale visit or an unregistered outcome. A
				// throwing reducer, or overflow of the visit counter, lands in the catch below.
				next = Session.Complete(visit, result);
			}
			catch (Exception error) {
				Debug.LogException(error);
				UiX.Toast("結果を反映できませんでした。もう一度お試しください。");
				return false;
			}
			if (next == null) return false;
			// As in Launch, the next checkpoint is saved before leaving the current screen, so a
			// failed write keeps the player on the step that produced the result.
			if (next.Step.Checkpoint && !SaveStore.WriteGameSlot(SaveStore.AutoSlot, next.Capture(AdvProduct.Definition.Id))) {
				UiX.Toast(SaveStore.LastError);
				return false;
			}
			// The transition style follows the step being left, not the next one.
			var transitionStarted = Session.Step.Kind == "dialogue"
				? ScreenTransitions.SwapScreenAfterScene(() => {
					Stop();
					Session = next;
					try { Mount(null); } finally { _transitioning = false; }
				}, () => Screen == null || Screen.ReadyToReveal)
				: ScreenTransitions.SwapScreenScene(() => {
					Stop();
					Session = next;
					try { Mount(null); } finally { _transitioning = false; }
				}, () => Screen == null || Screen.ReadyToReveal);
			// Setting the flag makes Accepts reject further completions from this context until
			// the swap callback clears it.
			if (transitionStarted) _transitioning = true;
			return transitionStarted;
		}

		void Mount(GameSaveData restore) {
			// A new context is made for every mount, so contexts from earlier mounts fail Accepts.
			Context = new GameStepContext(this, restore);
			try {
				Screen = Session.Step.Factory();
				if (Screen == null) throw new InvalidOperationException(
					"段階の画面が作られませんでした。");
				Screen.AttachStep(Context);
				Session.Step.Enter?.Invoke(Screen, Context);
			} catch (Exception error) {
				Debug.LogException(error);
				// Clearing Context first makes the failed screen's context fail Accepts. The
				// partial screen is then destroyed and replaced by a failure screen.
				Context = null;
				StopObject(Screen == null ? null : Screen.gameObject);
				var failure = new GameObject("FlowFailure")
					.AddComponent<GameFlowFailureScreen>();
				// Retry relaunches the same session and restore save only while this runtime is
				// current and the failure screen is still its screen.
				failure.Retry = () => ReferenceEquals(Current, this)
					&& ReferenceEquals(Screen, failure)
					&& Launch(Session, failure.gameObject, restore);
				Screen = failure;
			}
		}

		void Stop() {
			Context = null;
			if (Screen != null) StopObject(Screen.gameObject);
			Screen = null;
		}

		internal static void StopObject(GameObject go) {
			if (go == null) return;
			var screen = go.GetComponent<PocketScreen>();
			// StopGameplay runs before the deferred Destroy, so the screen stops its work during
			// the current frame.
			if (screen != null) screen.StopGameplay();
			Object.Destroy(go);
		}
		internal static void Reset() { Current?.Stop(); Current = null; }
	}

	/// <summary>初期化失敗を戻れる画面へ変える最小限だけの保護面。</summary>
	internal sealed class GameFlowFailureScreen : PocketScreen {
		internal Func<bool> Retry;
		protected override string CanvasName => "FlowFailure";
		void Start() => BeginScreen("flow.failure", true);
		void Update() {
			if (!UpdateCommon(false)) HandleNavKeys(true, true);
		}
		protected override void Draw() {
			Ui.NightBackdrop(_root);
			Ui.Button(_root, _font, "画面を開けませんでした。もう一度試す",
				360, 300, 560, 48, () => Retry?.Invoke());
			Ui.Button(_root, _font, "タイトルへ戻る", 460, 380, 360, 48,
				() => AdvProduct.ToTitle(gameObject));
		}
	}

	/// <summary>進行中段階、作品状態、終了結果を持つ唯一の実行契約。</summary>
	public sealed class GameFlowSession {
		/// <summary>
		/// Never handed out directly; Progress returns a copy and Complete builds a new session, so
		/// a session's position never changes after construction.
		/// </summary>
		readonly GameProgressData _progress;

		public GameFlowDefinition Definition { get; }
		public GameProgressData Progress => _progress.Copy();
		public GameFlowStep Step => Definition.Find(_progress.stepId);

		public GameFlowSession(GameFlowDefinition definition, string entry = null,
			GameStateData state = null) {
			Definition = definition ?? throw new ArgumentNullException(nameof(definition));
			// A new session starts at the given entry or the definition's entry with visit 1. Its
			// initial state must pass ValidateState.
			var first = definition.Find(entry ?? definition.Entry)
				?? throw new ArgumentException("開始段階がありません。");
			var stateError = definition.ValidateState(state);
			if (stateError != null) throw new ArgumentException(stateError);
			_progress = new GameProgressData {
				flowId = definition.Id,
				stepId = first.Id,
				stepKind = first.Kind,
				visit = 1,
				state = state?.Copy()
			};
		}

		public GameFlowSession(GameFlowDefinition definition, GameSaveData save) {
			Definition = definition ?? throw new ArgumentNullException(nameof(definition));
			var error = definition.Validate(save);
			if (error != null) throw new ArgumentException(error);
			_progress = save.progress.Copy();
		}

		public GameSaveData Capture(string productId, AdvSaveData dialogue = null,
			GameStateData stepState = null) {
			return new GameSaveData {
				productId = productId,
				progress = Progress,
				label = Step.Label,
				dialogue = dialogue?.Copy(),
				stepState = stepState?.Copy()
			};
		}

		/// <summary>終了結果で次段階を選ぶ。</summary>
		public GameFlowSession Complete(long visit, GameStepResult result) {
			// A null outcome is looked up as "", which can never be registered because exits
			// reject blank outcomes, so it returns null like any unknown outcome.
			if (visit != _progress.visit || result == null
				|| !Step.Exits.TryGetValue(result.outcome ?? "", out var nextId))
				return null;
			var progress = Progress;
			// The reducer gets the old state and a copy of the result; without a reducer the state
			// carries over unchanged.
			progress.state = Step.Reduce == null ? progress.state
				: Step.Reduce(progress.state, result.Copy())?.Copy();
			progress.lastResult = result.Copy();
			progress.stepId = nextId;
			progress.stepKind = Definition.Find(nextId).Kind;
			// The visit number lets stale completions be rejected. Example: a context made at
			// visit 3 passes 3; after one completion the session is at 4, so a second call with 3
			// returns null. checked turns overflow into an exception.
			progress.visit = checked(progress.visit + 1);
			// Building the next session through the save constructor re-runs Definition.Validate,
			// so reduced state with version below 1, or state the definition rejects, throws here.
			return new GameFlowSession(Definition,
				new GameSaveData { progress = progress });
		}
	}

	/// <summary>作品が版管理する、汎用層の外にある状態値。</summary>
	[Serializable] public sealed class GameStateData {
		public int version = 1;
		public string json;
		public GameStateData Copy() => new GameStateData { version = version, json = json };
		/// <summary>
		/// Versions below 1 are refused here, matching the check in Validate.
		/// </summary>
		public static GameStateData From<T>(T value, int version = 1) {
			if (version < 1) throw new ArgumentOutOfRangeException(nameof(version));
			return new GameStateData { version = version, json = JsonUtility.ToJson(value) };
		}
		public T Read<T>() where T : new() =>
			string.IsNullOrEmpty(json) ? new T() : JsonUtility.FromJson<T>(json);
	}

	/// <summary>現在段階だけを終える式結果。次段階の選び方は知らない。</summary>
	[Serializable] public sealed class GameStepResult {
		public string outcome;
		public GameStateData data;
		public GameStepResult Copy() =>
			new GameStepResult { outcome = outcome, data = data?.Copy() };
		public static GameStepResult Done(string outcome = "done", GameStateData data = null) =>
			new GameStepResult { outcome = outcome, data = data?.Copy() };
	}

	/// <summary>委譲先から戻っても持ち回る作品非依存の進行位置・状態・結果。</summary>
	[Serializable] public sealed class GameProgressData {
		public string flowId, stepId, stepKind;
		public long visit;
		public GameStateData state;
		public GameStepResult lastResult;
		public GameProgressData Copy() => new GameProgressData {
			flowId = flowId, stepId = stepId, stepKind = stepKind, visit = visit,
			state = state?.Copy(), lastResult = lastResult?.Copy()
		};
	}
}
