/*
 * Persistent MonoBehaviour that keeps the last-awakened instance in Instance and survives scene
 * loads. It starts the session in Awake, ends it on quit or destroy, and drives BGM, screen
 * activity and the save-write pump every frame.
 */
namespace Pocket {
using UnityEngine;

/// <summary>
/// 常駐する実行係。シーンをまたいで残り、コルーチンと BGM の音源を預かって、
/// 毎フレームの更新（BGM のフェード、プレイ時間、セーブの書き込み）を回す。
/// 再生セッションの始端と終端（AdvRuntimeLifecycle）もここで呼ぶ。
/// </summary>
public sealed class GlobalRuntime : MonoBehaviour {
	public static GlobalRuntime Instance { get; private set; }

	void Awake() {
		Instance = this;
		DontDestroyOnLoad(gameObject);
		AdvRuntimeLifecycle.Begin();
	}

	void Update() {
		// Unscaled time keeps fades and play time running when timeScale is zero.
		float dt = Time.unscaledDeltaTime;
		Bgm.Tick(dt);
		ScreenActivity.Tick(dt);
		SaveStore.PumpWrites();
	}

	// 終了時は書き込みを済ませる。Unity は終了の後に OnDestroy も呼ぶが、二度目は空振りで済む。
	void OnApplicationQuit() => AdvRuntimeLifecycle.End();

	void OnDestroy() {
		if (Instance != this) return;
		// 先に外しておき、終端処理中の非同期の依頼は同期の道へ回す
		Instance = null;
		AdvRuntimeLifecycle.End();
	}
}
}
