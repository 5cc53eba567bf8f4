/*
 * Holds the presentation and product definition shared by both editions, loads a save from a slot,
 * and looks up destinations in the loaded content. LoadSlot reads the slot, checks it with
 * PocketEdition, fills in missing progress from the dialogue's scene, and then hands the save to
 * the flow runtime. SceneCatalog reads every lookup through PocketContent.Current.
 */
namespace Pocket {
using System.Collections.ObjectModel;
using QuareTor.UI;
using UnityEngine;

/// <summary>製品版・体験版が共有する見た目。</summary>
public static class PocketPresentation {
	/// <summary>
	/// The colours are positional constructor arguments; what each one means is defined by
	/// UiThemeProfile.
	/// </summary>
	public static UiThemeProfile Theme { get; } = new UiThemeProfile(1.15f, new Color(0.86f, 0.66f, 0.28f), new Color(0.86f, 0.66f, 0.28f, 0.5f), new Color(0.04f, 0.04f, 0.05f, 0.85f), new Color(0.95f, 0.95f, 0.95f), new Color(0.18f, 0.16f, 0.2f, 0.92f), new Color(0.86f, 0.66f, 0.28f, 0.85f), new Color(1f, 1f, 1f, 0.2f), new Color(0.055f, 0.05f, 0.065f), new Color(0.12f, 0.11f, 0.14f), new Color(0.102f, 0.102f, 0.102f, 0.85f), Color.white, new Color(0.85f, 0.76f, 0.92f), new Color(0.7f, 0.9f, 0.7f), new Color(0.9f, 0.7f, 0.7f), new Color(0.85f, 0.85f, 0.85f), new Color(0.94f, 0.93f, 0.9f), new Color(0.78f, 0.8f, 0.88f), new Color(0.7f, 0.68f, 0.66f), new Color(1f, 0.9f, 0.6f, 0f), new Color(0.92f, 0.4f, 0.06f), new Color(0.15f, 0.14f, 0.17f), new Color(0.3f, 0.22f, 0.18f, 0.85f), new Color(0.46f, 0.46f, 0.55f), new Color(0.095f, 0.085f, 0.115f, 0.985f), new Color(0.1f, 0.092f, 0.11f, 0.98f));

	/// <summary>会話枠の配置。</summary>
	public static DialogueLayoutProfile Layout { get; } = new DialogueLayoutProfile(40f, 1200f, 92f, 20f, 16f, 32f, 24f, 30f, -20f, 46f, 30f, 96f, 44f, 14f, 20f, -46f, 560f, 710f, 168f, 573.5f, 1110f, 566f, 1.155f, 1f, 420f, 48f, 28f, 24, 26, 20, 0.8f);
}

/// <summary>製品版・体験版が共有する作品定義。</summary>
public static class PocketProject {
	/// <summary>
	/// The edition comes from PocketEdition.Current.
	/// </summary>
	public static ProductDefinition Definition { get; } = new ProductDefinition("pocket", "nordavia", "従順審査ポケット", "JyujunPocket",
		new GameSettingsProfile("pocket.", "cote."),
		true, new[] { "aegi/" },
		1.5f, PocketPresentation.Theme, PocketPresentation.Layout,
		new UiAudioProfile("Audio/Sfx/pi", "Audio/Sfx/get_memory",
			2.6f, 2.2f, true,
			0.58f, 0.9f, "main"
		), "Presented By nordavia",
		"Assets/_Game/Resources", PocketEdition.Current, "trial");
}

/// <summary>
/// スロットからのセーブ読み込み。
/// </summary>
public static class SaveLoad {
	public static string LoadSlot(int slot, GameObject closeScreen) {
		// The slot is refreshed before it is read.
		SaveStore.RefreshSlot(slot);
		var save = SaveStore.ReadGameSlot(slot);
		// 返り値はプレイヤー向けの文言。成功時は null
		if (save == null) return "読み込めませんでした。別のスロットを選ぶか、もう一度お試しください。";
		string saveError = PocketEdition.ValidateSave(save);
		if (saveError != null) return saveError;
		var flowDefinition = Flow.Definition();
		// When a save has no progress, the progress is rebuilt from the dialogue's scene step and
		// the product id is stamped.
		if (save.progress == null) {
			if (!SceneCatalog.Exists(save.dialogue?.sceneId)) return "このセーブの場面が見つかりません。別のスロットを選んでください。";
			save.progress = new GameFlowSession(flowDefinition, Flow.SceneStep(save.dialogue.sceneId)).Progress;
			save.productId = PocketProject.Definition.Id;
		}
		// The result of GameFlowRuntime.Load is returned as-is as the message.
		return GameFlowRuntime.Load(flowDefinition, save, closeScreen);
	}
}

/// <summary>
/// 行き先の台帳。作品データから引く。
/// </summary>
public static class SceneCatalog {
	/// <summary>行き先一覧の並び順。</summary>
	public static ReadOnlyCollection<ProductContent.Scene> All => PocketContent.Current.Destinations;
	/// <summary>
	/// Each access goes through PocketContent.Current.
	/// </summary>
	public static string IntroId => PocketContent.Current.IntroId;
	public static ProductContent.Scene Intro => Find(IntroId);
	public static ProductContent.Scene Find(string id) => PocketContent.Current.FindScene(id);
	public static bool Exists(string id) => Find(id) != null;

	/// <summary>
	/// 場面 ID から場面を組み立てる。見つからないときは null。
	/// </summary>
	public static AdvScene ById(string id) {
		return Find(id)?.make();
	}

	/// <summary>
	/// 拠点画面で先読みする画像のパス。
	/// </summary>
	public static System.Collections.Generic.IEnumerable<string> HubArtPaths() => PocketContent.Current.HubArtPaths();
}
}
