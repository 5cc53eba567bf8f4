/*
 * Shows a full-screen black overlay with a title label and an optional credit. It fades the label
 * group in, holds it, and fades it out, then destroys its GameObject and calls onFinished once.
 * Time is unscaled, so the sequence runs even with timeScale at zero.
 */
namespace QuareTor.Dialogue {
using System;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 起動ロゴ。黒地にロゴと credit を少しのあいだ出し、黒へ戻してから
/// onFinished を一度だけ呼んで自分を消す。
/// </summary>
public sealed class BootLogo : MonoBehaviour {
	public string credit;
	public Action onFinished;
	const float FadeSec = 0.4f, HoldSec = 1.2f;
	CanvasGroup _group;
	float _t;

	// credit と onFinished は AddComponent の後で入るので、Awake ではなく Start で組む
	void Start() {
		var go = new GameObject("BootLogoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
		go.transform.SetParent(transform, false);
		var canvas = go.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 30000;
		var scaler = go.GetComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		// Positions are given in a 1280 by 720 reference space scaled to the screen, with width
		// and height weighted equally.
		scaler.referenceResolution = new Vector2(1280, 720);
		scaler.matchWidthOrHeight = 0.5f;
		Ui.Panel(go.transform, Color.black, 0, 0, 1280, 720);
		var logo = new GameObject("Logo", typeof(RectTransform), typeof(CanvasGroup));
		logo.transform.SetParent(go.transform, false);
		Ui.PlaceTopLeft((RectTransform)logo.transform, 0, 0, 1280, 720);
		_group = logo.GetComponent<CanvasGroup>();
		_group.alpha = 0f;
		Ui.Label(logo.transform, null, "QuareTor", 0, 300, 1280, 70, 48, Color.white, TextAnchor.MiddleCenter);
		if (!string.IsNullOrEmpty(credit))
			Ui.Label(logo.transform, null, credit, 0, 390, 1280, 30, 16, new Color(0.7f, 0.7f, 0.74f), TextAnchor.MiddleCenter);
	}

	void Update() {
		_t += Time.unscaledDeltaTime;
		// 0.4 秒で浮かび、1.2 秒とどまり、0.4 秒で黒へ沈む
		_group.alpha = Mathf.Clamp01(Mathf.Min(_t, FadeSec * 2f + HoldSec - _t) / FadeSec);
		if (_t < FadeSec * 2f + HoldSec) return;
		Destroy(gameObject);
		// onFinished is cleared before the call, so this component cannot invoke the callback a
		// second time.
		var done = onFinished;
		onFinished = null;
		done?.Invoke();
	}
}
}
