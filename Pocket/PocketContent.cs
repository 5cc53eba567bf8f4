/*
 * Caches the parsed product content. During play the first parse is kept for the rest of the
 * session. Outside play the text asset is reloaded on every access but parsed again only when its
 * text has changed.
 */
namespace Pocket {
using System;
using QuareTor.UI;
using UnityEngine;

/// <summary>作品データを Resources のテキストから読み込み、再生中は読み込んだものを使い続ける。</summary>
public static class PocketContent {
	public const string ResourcePath = "Content/pocket";
	static ProductContent _current;
	static string _source;

	public static ProductContent Current {
		get {
			if (_current != null && Application.isPlaying) return _current;
			var text = Resources.Load<TextAsset>(ResourcePath);
			// A missing asset is an error, not an empty result.
			if (text == null) throw new InvalidOperationException("作品登録ファイルがありません: " + ResourcePath);
			var source = text.text;
			// Identical text reuses the earlier parse.
			if (_current != null && _source == source) return _current;
			var parsed = ProductContent.Parse(source);
			_source = source;
			_current = parsed;
			return parsed;
		}
	}
	public static void Reset() { _current = null; _source = null; }
}
}
