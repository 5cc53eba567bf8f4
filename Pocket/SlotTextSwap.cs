/*
 * Crossfades a TMP text to a new string over 0.12 s of unscaled time. Set adds or reuses a
 * SlotTextSwap on the text's object, and Tick fades out, swaps the string at the midpoint, then
 * fades back in. Outside play mode, with reduced motion on, or when the text is empty, the string
 * is set at once.
 */
using TMPro;
using UnityEngine;
using QuareTor.UI;

namespace Pocket {
/// <summary>Crossfade a data line when its text changes — a metadata
/// value switches, it does not type itself in its own time.</summary>
internal sealed class SlotTextSwap : MonoBehaviour {
	TMP_Text _text; string _next; float _at;

	internal static void Set(TMP_Text text, string next) {
		var swap = text.GetComponent<SlotTextSwap>();
		if (swap != null && swap.enabled && swap._next == next) return;
		if (text.text == next) {
			// Text that already equals the new value still proceeds if a swap toward another value
			// is running, so that swap is redirected back.
			if (swap == null || !swap.enabled) return;
		}
		if (!Application.isPlaying || GameSettings.ReduceUiMotion || string.IsNullOrEmpty(text.text)) {
			text.text = next; text.alpha = 1f;
			if (swap != null) swap.enabled = false;
			return;
		}
		if (swap == null) swap = text.gameObject.AddComponent<SlotTextSwap>();
		swap._text = text; swap._next = next; swap._at = Time.unscaledTime; swap.enabled = true;
	}

	void Update() => Tick(Time.unscaledTime);

	internal void Tick(float now) {
		float t = GameSettings.ReduceUiMotion ? 1f : Mathf.Clamp01((now - _at) / 0.12f);
		if (t >= 0.5f) _text.text = _next;
		// |2t - 1| is 1 at t = 0, 0 at t = 0.5 and 1 again at t = 1.
		_text.alpha = Mathf.Abs(t * 2f - 1f);
		if (t >= 1f) enabled = false;
	}
}
}
