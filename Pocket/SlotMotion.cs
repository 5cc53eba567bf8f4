/*
 * Animates a UI cell's anchored position and size, its CanvasGroup alpha, and a horizontal page
 * slide, all on unscaled time. To, Fade and Page record start and end values and enable the
 * component; Update feeds Tick, which advances each active track, easing moves and pages with a
 * cubic ease-out and fades linearly. Tick disables the component once no track or queued action
 * remains. The page slide adds _pageOffset on top of the move target _to, so the two tracks share
 * that state. Outside play mode, or with reduced motion on, each track jumps straight to its end
 * value.
 */
using System;
using UnityEngine;
using QuareTor.UI;

namespace Pocket {
/// <summary>MonoBehaviour owning a slot cell's move, fade and page
/// transitions. Honours Reduce UI Motion.</summary>
internal sealed class SlotMotion : MonoBehaviour {
	RectTransform _rect;
	CanvasGroup _group;
	Vector2 _from, _to, _sizeFrom, _sizeTo;
	float _moveAt, _fadeAt, _alphaFrom, _alphaTo, _due;
	float _moveDuration = 0.14f;
	bool _moving, _fading, _placed, _faded;
	bool _paging, _pageVisible;
	float _pageAt, _pageAlphaFrom, _pageOffset, _pageFrom, _pageTo;
	Action _pending;

	internal bool PageExiting => _paging && !_pageVisible;
	static bool Instant => !Application.isPlaying || GameSettings.ReduceUiMotion;

	public void To(Vector2 position, Vector2 size, float duration = 0.14f) {
		if (_rect == null) _rect = (RectTransform)transform;
		// A repeated call with the same target is ignored, so a move in flight isn't restarted
		// from its current point.
		if (_placed && _to == position && _sizeTo == size) return;
		_from = _rect.anchoredPosition; _sizeFrom = _rect.sizeDelta;
		_to = position; _sizeTo = size;
		_moveDuration = Mathf.Max(0.001f, duration);
		// The first placement snaps instead of animating from wherever the cell was created.
		_moving = _placed && !Instant;
		_placed = true; _moveAt = Time.unscaledTime;
		if (!_moving) { _rect.anchoredPosition = position; _rect.sizeDelta = size; }
		enabled = true;
	}

	public void Fade(float alpha) {
		if (_group == null) _group = gameObject.GetComponent<CanvasGroup>();
		if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
		if (_faded && _alphaTo == alpha) return;
		// A cell fading to zero stops taking input at once, before the fade finishes.
		_group.blocksRaycasts = _group.interactable = alpha > 0;
		_alphaFrom = _group.alpha; _alphaTo = alpha; _fadeAt = Time.unscaledTime;
		_fading = _faded && !Instant; _faded = true;
		if (!_fading) _group.alpha = alpha;
		enabled = true;
	}

	public void Entrance(float delay) {
		// Skipped once ModalFx reports more than 0.24 s elapsed for "slots", so only cells built
		// early in that window play the intro.
		if (Instant || ModalFx.Elapsed("slots") > 0.24f) return;
		// The first Fade(0f) sets _faded so the second call animates instead of snapping. Alpha is
		// forced to 0 so the fade starts invisible. Moving _fadeAt forward holds alpha at 0 for
		// delay seconds, because Tick clamps negative progress to 0.
		Fade(0f); _group.alpha = 0f; Fade(1f); _fadeAt += delay;
		_group.blocksRaycasts = _group.interactable = true;
	}

	public void Page(bool visible, int direction) {
		if (_rect == null) _rect = (RectTransform)transform;
		if (_group == null) _group = GetComponent<CanvasGroup>();
		if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
		bool wasActive = gameObject.activeSelf;
		if (visible) gameObject.SetActive(true);
		// While a page runs it owns the alpha, so any fade is stopped to keep the two tracks from
		// fighting in Tick.
		_pageVisible = visible; _fading = false; _pageAt = Time.unscaledTime;
		_pageAlphaFrom = wasActive ? _group.alpha : 0f;
		// An inactive cell starts transparent and offset in the travel direction; an active one
		// continues from its current alpha and offset, so reversing mid-slide doesn't jump. For
		// example, direction 1 enters from +SlotPageSlidePx to 0 and exits toward
		// -SlotPageSlidePx.
		_pageFrom = wasActive ? _pageOffset : direction * UxTuning.SlotPageSlidePx;
		_pageTo = visible ? 0f : -direction * UxTuning.SlotPageSlidePx;
		_group.interactable = _group.blocksRaycasts = visible;
		_paging = true; enabled = true;
		// Reduced Motion has no Update ticks between test frames.
		Tick(_pageAt + (Instant ? UxTuning.SlotPageSec : 0f));
	}

	/// <summary>
	/// Only one action is held, so a new call replaces the earlier action and its due time.
	/// </summary>
	public void Queue(Action action, float delay) { _pending = action; _due = Time.unscaledTime + delay; enabled = true; }
	public void Cancel() => _pending = null;
	void OnDestroy() => Cancel();
	void Update() => Tick(Time.unscaledTime);

	internal void Tick(float now) {
		if (_moving) {
			float t = Instant ? 1f : Mathf.Clamp01((now - _moveAt) / _moveDuration);
			// This is a cubic ease-out: at t = 0.5, e = 1 - 0.125 = 0.875.
			float e = 1f - Mathf.Pow(1f - t, 3f);
			// The page offset is added so a cell that moves mid-page stays shifted.
			Ui.SetAnchored(_rect, Vector2.LerpUnclamped(_from, _to, e) + Vector2.right * _pageOffset);
			Vector2 sz = Vector2.LerpUnclamped(_sizeFrom, _sizeTo, e);
			if (_rect.sizeDelta != sz) _rect.sizeDelta = sz;
			_moving = t < 1f;
		}
		if (_fading) {
			float t = Instant ? 1f : Mathf.Clamp01((now - _fadeAt) / 0.12f);
			Ui.SetAlpha(_group, Mathf.Lerp(_alphaFrom, _alphaTo, t));
			_fading = t < 1f;
		}
		if (_paging) {
			float t = Instant ? 1f : Mathf.Clamp01((now - _pageAt) / Mathf.Max(0.001f, UxTuning.SlotPageSec));
			float e = 1f - Mathf.Pow(1f - t, 3f);
			_pageOffset = Mathf.Lerp(_pageFrom, _pageTo, e);
			Ui.SetAlpha(_group, Mathf.Lerp(_pageAlphaFrom, _pageVisible ? 1f : 0f, e));
			// Only x is driven while paging; y keeps whatever the move track set.
			Ui.SetAnchored(_rect, new Vector2(_to.x + _pageOffset, _rect.anchoredPosition.y));
			_paging = t < 1f;
			// After an exit the cell is deactivated and its offset cleared, so later moves start
			// from the resting position.
			if (!_paging && !_pageVisible) {
				gameObject.SetActive(false);
				_pageOffset = 0f; Ui.SetAnchored(_rect, _to);
			}
		}
		if (_pending != null && now >= _due) {
			// _pending is cleared before the call, so the action can queue a new one without
			// having it erased.
			Action run = _pending;
			_pending = null;
			run();
		}
		// Disabling when idle stops Update from running until another call re-enables the
		// component.
		enabled = _moving || _fading || _paging || _pending != null;
	}
}
}
