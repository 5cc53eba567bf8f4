/*
 * Boots the runtime in two stages. Before any scene loads, the product content cache is cleared
 * and the product is registered with its hooks. After the first scene loads, frame pacing is set,
 * a single GlobalRuntime is ensured, and, when no screen exists yet, a boot logo is shown that
 * creates the title screen when it finishes.
 */
namespace Pocket {
using QuareTor;
using System;
using QuareTor.Dialogue;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 起動時の初期化と作品登録。
/// </summary>
public static class PocketBoot {
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot() {
		// 描画レートが未指定 (-1) のときだけ上限を決める
		if (Application.targetFrameRate < 0) Application.targetFrameRate = 120;
		// Keeps at most one frame queued ahead of rendering.
		QualitySettings.maxQueuedFrames = 1;
		// A runtime object is created only if none exists yet.
		if (UnityEngine.Object.FindAnyObjectByType<GlobalRuntime>() == null)
			new GameObject("PocketRuntime").AddComponent<GlobalRuntime>();
		// 既に画面があれば介入しない
		if (UnityEngine.Object.FindAnyObjectByType<UiScreen>() != null) return;
		var logo = new GameObject("BootLogo").AddComponent<BootLogo>();
		logo.credit = PocketProject.Definition.BootCredit;
		// Runs when the logo finishes: it creates the title screen and fades in from black.
		logo.onFinished = () => {
			new GameObject("Title").AddComponent<TitleScreen>();
			ScreenFx.FadeFromBlack();
		};
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void RegisterAtStartup() {
		// Clears the cached content before registering, so registration reads fresh content.
		PocketContent.Reset();
		RegisterProduct();
	}

	/// <summary>
	/// 作品定義を`AdvProduct`へ登録し、作品固定の各実装を手渡す。
	/// </summary>
	internal static void RegisterProduct() {
		// The hooks are passed by position, so their order must match the AdvProductHooks
		// constructor.
		AdvProduct.Register(PocketProject.Definition, new AdvProductHooks(
			Casts.ById,
			go => Flow.ToTitle(go, false),
			go => Flow.ToDestinations(go, false),
			SaveLoad.LoadSlot,
			HelpUi.Draw,
			"タイトルへ戻る",
			SceneCatalog.HubArtPaths,
			() => SceneCatalog.IntroId,
			() => PocketContent.Current,
			PocketEdition.ValidateSave,
			TrialSaveImport.ThumbnailFallback
		));
	}
}
}
