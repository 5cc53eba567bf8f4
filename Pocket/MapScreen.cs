/*
 * Shows the list of destinations over a fixed town backdrop, together with a dropdown system menu
 * and a save-slot loader. Draw lays out one button tile per catalog destination. Update first
 * hands the frame to the shared screen handler. It then arms a gate that keeps tiles unpressable
 * until the staggered entrance animation has finished, and after that routes input either to the
 * open menu or to grid navigation. Picking a tile sets _leaving, plays a press animation in a
 * coroutine and then asks Flow to move; a failed move clears _leaving. Menu items that open
 * another view wait until the menu's close animation has ended.
 */
namespace Pocket {
using System;
using System.Collections;
using System.Collections.Generic;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 行き先一覧。背景は作品固定の町。
/// 遷移・読み込み・システムメニューもこの画面で扱う。
/// </summary>
public sealed class MapScreen : PocketScreen {
	/// <summary>
	/// Static so the focused tile survives leaving and re-creating the screen; it is written
	/// whenever key navigation runs, and read in Start and again when the tiles become ready.
	/// </summary>
	static int s_lastNavFocus;
	readonly UiNavigation _menuNav = new UiNavigation();
	/// <summary>
	/// Rebuilt on every Draw. ArmTilesOnce enables the buttons present at that moment, and tiles
	/// drawn later take their interactable state from _tilesReady.
	/// </summary>
	internal readonly List<Button> _tiles = new List<Button>();
	bool _menuOpen;
	/// <summary>メニューを閉じる補間中。</summary>
	bool _menuClosing;

	// 行き先の枠。列数は地点数に合わせて決まる。
	internal const float TileW = 400f;
	internal const float TileH = 225f;
	internal const float GapX = 200f;
	internal const float GapY = 61f;
	/// <summary>一覧全体は下のボタンと被らない高さに置く。</summary>
	internal const float BandTop = 116f;
	/// <summary>
	/// The band is 1200pt wide and 511pt tall. TileGrid shrinks the whole grid to fit inside it.
	/// </summary>
	internal const float BandBottom = 627f;
	internal const float BandLeft = 40f;
	internal const float BandRight = 1240f;
	const float PlateH = 46f;
	/// <summary>地点名プレートは下辺を印刷物へ30pt重ねて取り付ける。</summary>
	const float PlateOverlap = 30f;
	const int PlateFontSize = 20;
	const float PillY = 22f;
	const float PillH = 46f;
	const float HeaderX = 40f;
	/// <summary>
	/// Right edge of the 84pt menu button, so its left edge sits at 1172.
	/// </summary>
	const float MenuRight = 1256f;
	/// <summary>
	/// 押下は全枠が出終わるまで封じる。
	/// </summary>
	internal bool _tilesReady;
	/// <summary>
	/// Armed only once; _tileGateArmed records that it has been armed so later frames only poll
	/// Ready.
	/// </summary>
	UiActivationGate _tileGate;
	bool _tileGateArmed;
	public bool EntranceReady { get { return _tilesReady; } }

	/// <summary>最後の枠が出終わる秒。</summary>
	static float TilesReadyAt {
		get {
			int count = SceneCatalog.All.Count;
			// With 4 destinations the last tile starts 3 staggers in and ends one entrance
			// duration later; a negative guard time is clamped to zero.
			float lastEntrance = (count - 1) * UxTuning.EntranceStaggerSec + UxTuning.EntranceInSec;
			return lastEntrance + Mathf.Max(0f, UxTuning.MapReadyGuardSec);
		}
	}

	protected override string CanvasName { get { return "MapCanvas"; } }

	void Start() {
		BeginScreen("enter.map", true);
		PrepareScreenArt(SceneWarmup.HubPaths(), SceneWarmup.WarmAsync());
		Bgm.Play(Bgm.Main, 1.2f);
		// Restores the focus remembered from the last visit to this screen.
		NavFocus = s_lastNavFocus;
	}

	void Update() {
		// When the shared handler reports that it handled the frame, none of the map's own input
		// runs.
		if (UpdateCommon(false, null, OnLoadSlot)) return;
		ArmTilesOnce();
		if (_menuOpen) {
			// Input is ignored during the close animation, so a second close or a menu pick cannot
			// fire.
			if (_menuClosing) return;
			if (UiInput.Cancel) { CloseMenu(); return; }
			_menuNav.Handle();
			return;
		}
		if (UiInput.Menu) { OpenMenu(); return; }
		// Only focus changes made by key handling are remembered.
		if (HandleNavKeys(wrap: true, shortcuts: true)) s_lastNavFocus = NavFocus;
	}

	void ArmTilesOnce() {
		if (_tilesReady) return;
		float entAge = ModalFx.Elapsed(_entKey);
		// A negative-infinity age is treated as the entrance not having begun yet, so arming waits
		// for a later frame.
		if (float.IsNegativeInfinity(entAge)) return;
		if (!_tileGateArmed) {
			// The delay is whatever remains until TilesReadyAt from the current entrance age; for
			// example, a ready time of 2.0s and an age of 0.5s give 1.5s. ReduceUiMotion makes the
			// delay zero.
			_tileGate.Arm(Time.unscaledTime, GameSettings.ReduceUiMotion ? 0f : Mathf.Max(0f, TilesReadyAt - entAge), UiInput.ActivationHeld);
			_tileGateArmed = true;
		}
		if (!_tileGate.Ready(Time.unscaledTime, UiInput.ActivationHeld)) return;
		_tilesReady = true;
		foreach (Button t in _tiles) {
			// Entries that compare as null, such as destroyed Unity objects, are skipped.
			if (t != null) {
				t.interactable = true;
				// 押下可否とホバー演出は同時に有効化する。ホバー演出だけ先に動くと、まだ押せない枠が反応して見える
				t.GetComponent<UiButtonHoverFx>().enabled = true;
			}
		}
		// Focus is reapplied only after the tiles are enabled, so navigation lands on a pressable
		// tile.
		NavFocus = s_lastNavFocus;
		RefreshNavButtons();
	}

	protected override void Draw() {
		DrawBackdrop();
		DrawHeader();
		// The list is cleared so that it holds only the buttons from this draw.
		_tiles.Clear();
		int count = SceneCatalog.All.Count;
		TileGrid(count, out int cols, out float scale, out float x0, out float y0);
		for (int i = 0; i < count; i++) {
			int row = i / cols;
			int col = i % cols;
			int rowCount = Mathf.Min(cols, count - row * cols);
			// Centres a short last row. With 5 destinations there are 3 columns, so the second row
			// holds 2 tiles and shifts right by (3-2)*600*scale*0.5, which is 300*scale.
			float rowX0 = x0 + (cols - rowCount) * (TileW + GapX) * scale * 0.5f;
			DrawTile(EntranceSlot(i), SceneCatalog.All[i], rowX0 + col * (TileW + GapX) * scale, y0 + row * (TileH + GapY) * scale, scale);
		}
		DrawModals();
	}

	protected override void DrawModals() {
		// 閉じる補間中はメニュー本体を残す。
		if (_menuOpen) DrawMenu();
		DrawSlotsModal(false, null, OnLoadSlot);
		DrawActiveOverlay();
	}

	/// <summary>背景の奥行き・上下の読みやすさ。</summary>
	void DrawBackdrop() {
		var sp = Art.Bg("town");
		if (sp != null) {
			// The panel covers the full 1280x720 canvas; the curtain over it is added only when
			// the town art exists.
			Image bg = Ui.Panel(_root, Color.white, 0f, 0f, 1280f, 720f, false);
			bg.sprite = sp;
			Ui.Curtain(_root, 0.2f, false);
		} else {
			// Without art, a flat dark panel and a soft glow stand in for the backdrop.
			Ui.Panel(_root, new Color(0.095f, 0.085f, 0.115f), 0f, 0f, 1280f, 720f, false);
			Ui.Glow(_root, new Color(0.38f, 0.28f, 0.44f, 0.18f), 640f, 300f, 980f, 560f, false);
		}
		// Two 150pt darkening fades, one at the top edge and one ending at the bottom edge
		// (570+150 = 720).
		Ui.Fade(_root, new Color(0f, 0f, 0f, 0.34f), 0f, 0f, 1280f, 150f, true);
		Ui.Fade(_root, new Color(0f, 0f, 0f, 0.30f), 0f, 570f, 1280f, 150f, false);
	}

	void DrawHeader() {
		Ui.PillPlate(_root, _font, "呼び出し先", HeaderX, PillY, PillW("呼び出し先"),
			PillH, PlateFontSize);
		// The label is empty because MenuBars draws the icon on the button.
		Component b = Ui.PillButton(_root, _font, "", MenuRight - 84f, PillY, 84f, PillH, PlateFontSize, OpenMenu);
		Ui.MenuBars(b.transform, 84f, PillH);
		// The icon shows the open state only while the menu is open and not closing.
		Ui.SetMenuOpen(b.transform, _menuOpen && !_menuClosing, true);
	}

	/// <summary>
	/// 地点数から列数・縮尺・左上位置を決める。枠は帯に収まるよう等倍以下に縮め、帯の中央に置く。
	/// </summary>
	internal static void TileGrid(int count, out int cols, out float scale, out float x0, out float y0) {
		// A count of zero is treated as 1, which keeps cols above zero for the division below.
		count = Mathf.Max(1, count);
		// 1-3個は一行にそろえ、4個からは正方に近い列数にして縦の広がりを抑える。
		cols = count <= 3 ? count : Mathf.CeilToInt(Mathf.Sqrt(count));
		int rows = Mathf.CeilToInt(count / (float)cols);
		float w = cols * TileW + (cols - 1) * GapX;
		float h = rows * TileH + (rows - 1) * GapY;
		// Example with 4 tiles: cols = 2 and rows = 2, so w = 1000 and h = 511, which gives scale
		// = min(1, 1.2, 1) = 1, x0 = 140 and y0 = 116. With 9 tiles, w = 1600 and h = 797, so
		// scale becomes about 0.641.
		scale = Mathf.Min(1f, (BandRight - BandLeft) / w, (BandBottom - BandTop) / h);
		x0 = (1280f - w * scale) * 0.5f;
		y0 = BandTop + (BandBottom - BandTop - h * scale) * 0.5f;
	}

	/// <summary>文言に合わせたプレートの幅。</summary>
	float PillW(string label) { return Ui.PillWidth(_font, label, PlateFontSize); }

	/// <summary>
	/// 行き先の枠。等倍は400x225pt。地点名は下辺を印刷物へ
	/// PlateOverlap だけ重ねたプレート。
	/// </summary>
	void DrawTile(Transform parent, ProductContent.Scene dest, float x, float y, float scale) {
		float w = TileW * scale;
		float h = TileH * scale;
		Button btn = null;
		// btn is declared before the call so that the click lambda captures the created button.
		btn = Ui.Button(parent, _font, "", x, y, w, h, () => PickTile(dest, btn));
		// 印刷物の点きが済むまでは押せない。
		btn.interactable = _tilesReady;
		_tiles.Add(btn);
		Ui.StyleButton(btn, Color.clear);
		Transform drop = btn.transform.Find("Drop");
		// Hides the "Drop" child when the button has one.
		if (drop != null) drop.gameObject.SetActive(false);

		Sprite art = Art.Map(dest.mapId);
		// 印刷物を置く。画像が無いときは灰色の受け皿を見せる。
		Image img = Ui.Panel(btn.transform, Color.white, 0f, 0f, w, h, false);
		if (art != null) {
			img.sprite = art;
			img.preserveAspect = true;
		} else {
			img.color = new Color(0.22f, 0.20f, 0.26f, 0.85f);
		}
		img.gameObject.name = "TileArt";
		if (art != null) {
			// 印刷物の影。5pt下げて印刷物の背面に置く。
			Image shadow = Ui.Panel(btn.transform, new Color(0f, 0f, 0f, 0.22f), 0f, 5f, w, h, false);
			shadow.name = "MapShadow";
			shadow.sprite = art;
			shadow.preserveAspect = true;
			// Putting the shadow at the art's sibling index pushes the art above it, so the shadow
			// draws behind.
			shadow.transform.SetSiblingIndex(img.transform.GetSiblingIndex());
			btn.GetComponent<UiButtonHoverFx>().SetMapResponse(shadow);
		} else {
			// 受け皿の枠には影を付けない
			btn.GetComponent<UiButtonHoverFx>().SetMapResponse(null);
		}

		float pillW = PillW(dest.label);
		// The plate is centred horizontally, and its top sits 30pt above the tile's bottom edge,
		// so it hangs 16pt below the art.
		Ui.PillPlate(btn.transform, _font, dest.label, (w - pillW) / 2f, h - PlateOverlap,
			pillW, PlateH, PlateFontSize, z: 10f);
		// HoverGlow・Focus は地点名プレートの位置へ合わせ、最前面へ送る。
		foreach (string partName in new[] { "HoverGlow", "Focus" }) {
			RectTransform part = btn.transform.Find(partName) as RectTransform;
			if (part == null) continue;
			Ui.PlaceTopLeft(part, (w - pillW) / 2f, h - PlateOverlap, pillW, PlateH);
			// Moving these parts last draws them above the art and the plate.
			part.SetAsLastSibling();
		}
	}

	void OpenMenu() {
		// Opening is refused while the screen is leaving.
		if (_menuOpen || _leaving) return;
		_menuOpen = true;
		Ui.SetMenuOpen(_root, true);
		_menuNav.Reset();
		ModalFx.Opened("map.menu");
		MarkModalDirty();
	}

	void CloseMenu() { CloseMenuThen(null); }

	/// <summary>
	/// メニューを補間しながら閉じ、閉じ切った先でだけ後続画面を始める。
	/// </summary>
	void CloseMenuThen(Action completed) {
		if (!_menuOpen || _menuClosing) return;
		_menuClosing = true;
		Ui.SetMenuOpen(_root, false);
		ModalFx.Close(ModalRoot, "map.menu", () => {
			_menuOpen = false;
			_menuClosing = false;
			MarkModalDirty();
			// The return cue plays only when the menu closes with no follow-up action.
			if (completed == null) UiReturnCue.Request(_root, "menu");
			completed?.Invoke();
		}, completed != null);
	}

	void DrawMenu() {
		// Load, Settings and Help run only after the menu has fully closed. Return to Title calls
		// GoTitle straight away, without closing the menu.
		_menuNav.Bind(UiX.DropdownMenu(ModalRoot, _font, "map.menu", 76f, new (string, Action)[] {
			("ロード", () => CloseMenuThen(() => OpenSlots())),
			("設定", () => CloseMenuThen(() => OpenOverlay(ScreenOverlay.Settings))),
			("操作説明", () => CloseMenuThen(() => OpenOverlay(ScreenOverlay.Help))),
			("タイトルへ戻る", GoTitle),
			("閉じる", CloseMenu),
		}, CloseMenu, focus: -1, rightMargin: 12f));
	}

	// ------------------------------------------------------------------ 遷移

	void PickTile(ProductContent.Scene dest, Button tile) {
		if (_leaving) return;
		// _leaving is set before the coroutine starts, so repeated picks are ignored.
		_leaving = true;
		StartCoroutine(PickTileCo(dest, tile));
	}

	/// <summary>
	/// 選んだ枠の押下演出を待ってから行き先へ移る。移れなかったときは再び選べるようにする。
	/// </summary>
	IEnumerator PickTileCo(ProductContent.Scene dest, Button tile) {
		if (tile != null) tile.GetComponent<UiButtonHoverFx>()?.PickPop();
		float t = 0f;
		// The 0.01s floor prevents a division by zero in the loop below.
		float dur = Mathf.Max(0.01f, UxTuning.MapPickSec);
		// 停止中でも秒を動かす。
		while (t < 1f) { t = Mathf.Min(1f, t + Time.unscaledDeltaTime / dur); yield return null; }
		// When the move fails, _leaving is cleared so that a tile can be picked again.
		if (!Flow.PlayDestination(gameObject, dest.id)) _leaving = false;
	}

	/// <summary>
	/// _leaving is set only when Flow.ToTitle reports success.
	/// </summary>
	void GoTitle() { if (_leaving) return; if (Flow.ToTitle(gameObject)) _leaving = true; }

	/// <summary>ロード成功 → そのスロットからゲーム再開。失敗（空）は枠内メッセージで残す。</summary>
	void OnLoadSlot(int slot) {
		if (_leaving) return;
		string error = SaveLoad.LoadSlot(slot, gameObject);
		// A null error means the load succeeded and the screen is being replaced.
		if (error == null) { _leaving = true; return; }
		Slots?.ShowError(error);
	}
}
}
