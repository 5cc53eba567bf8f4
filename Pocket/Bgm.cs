/*
 * Plays looping field music on two AudioSources and crossfades between them: the front source
 * fades in while the back source fades out and then stops. Play resolves a clip from a cache, from
 * an async load on the persistent runner, or from a synchronous load when no runner exists. The
 * clip is then handed to Mount, and Tick moves both volumes each frame. ResetSession drops the
 * sources, cache and current id, and bumps a generation number so loads that started before the
 * reset are discarded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UiSfx = QuareTor.UI.UiSfx;
using GameSettings = QuareTor.UI.GameSettings;

namespace Pocket {
	/// <summary>
	/// フィールド BGM の再生係。AudioSource を 2 本持ち、切替はクロスフェードにする。
	///
	/// この状態は再起動で失われる。呼び出し側は各画面の入場で明示的に
	/// 選ぶ。
	/// </summary>
	public static class Bgm {
		/// <summary>
		/// BGM を読み込む Resources 内のフォルダ。
		/// </summary>
		public const string Root = Art.BgmRoot;
		/// <summary>
		/// 既定のフェード秒数。
		/// </summary>
		const float DefaultFade = 1.2f;
		/// <summary>
		/// 前面（いま鳴らす側）と背面（フェードアウトする側）の 2 本。
		/// </summary>
		 static AudioSource _front, _back;
		/// <summary>
		/// 本編の BGM の ID。
		/// </summary>
		public static string Main => UiSfx.Profile.MainBgmId;

		 static string _currentId;
		 /// <summary>
		 /// _fadeIn and _fadeOut are 0–1 multipliers for the front and back sources. _fadeSec is
		 /// the length of the current fade.
		 /// </summary>
		 static float _fadeIn, _fadeOut, _fadeSec = DefaultFade;
		 static GameObject _fallback;
		 /// <summary>
		 /// ResetSession で増える世代番号。
		 /// 増やしてから古いコルーチンの読み込み結果を無効化する。
		 /// </summary>
		 static int _session;
		 /// <summary>音量は UiSfx.Profile.BgmVolume を起点に毎フレーム設定へ掛ける。</summary>
		 static float BaseVolume => UiSfx.Profile.BgmVolume;

		 /// <summary>アセット再読込と保存先切替で、戻り参照を持たせないための後始末。</summary>
		 internal static void ResetSession() {
			// Bumping the generation first makes any LoadAndMount still waiting on
			// Resources.LoadAsync quit without touching the new sources or cache.
			_session++;
			ReleaseSource(_front);
			ReleaseSource(_back);
			_back = null;
			_front = null;
			if (_fallback != null) {
				// Object.Destroy is used only in play mode; outside it the code uses
				// DestroyImmediate.
				if (Application.isPlaying) Object.Destroy(_fallback);
				else Object.DestroyImmediate(_fallback);
			}
			_fallback = null;
			_currentId = null;
			_fadeIn = _fadeOut = 0f;
			_fadeSec = DefaultFade;
			_cache.Clear();
		}

		static void ReleaseSource(AudioSource source) {
			if (source == null) return;
			source.Stop();
			if (Application.isPlaying) Object.Destroy(source);
			else Object.DestroyImmediate(source);
		}

		/// <summary>
		/// id を流す。いま流れているのと同じ id なら止めない（画面遷移のたびに曲が
		/// 頭から始まると、戦闘のたびに冒頭を聞かされる）。
		/// 別の曲へ切り替えるとき、切替先が鳴るまではいま流れている曲を下げない。
		/// </summary>
		public static void Play(string id, float fadeSec = DefaultFade) {
			if (string.IsNullOrEmpty(id)) { Stop(fadeSec); return; }
			if (id == _currentId) return;          // 同じ曲なら止めない。頭から鳴らされると興ざめする
			_currentId = id;
			// The 0.05 s floor keeps Tick's step, dt / _fadeSec, finite.
			_fadeSec = Mathf.Max(0.05f, fadeSec);
			// 先読み済みならそのまま鳴らす。
			// 未読込なら非同期で読みに行き、読み上がり次第クロスフェードへ渡す。
			if (_cache.TryGetValue(id, out var cached)) { Mount(id, cached); return; }
			var rt = GlobalRuntime.Instance;
			if (rt != null) rt.StartCoroutine(LoadAndMount(id));
			else Mount(id, LoadSync(id));   // 永続ランナーが無い状況では同期読みにフォールバックする
		}

		/// <summary>
		/// 同じ id でも先頭から流し直す。
		/// </summary>
		public static void Restart(string id, float fadeSec = 0.6f) {
			if (string.IsNullOrEmpty(id)) { Stop(fadeSec); return; }
			_currentId = null;          // 同じ曲への再生呼び出しを、再生中扱いで畳まれないようにする
			Play(id, fadeSec);
		}

		/// <summary>止めるときもフェードで抜く。</summary>
		public static void Stop(float fadeSec = DefaultFade) {
			_currentId = null;
			_fadeSec = Mathf.Max(0.05f, fadeSec);
			// The old back source becomes the front and is stopped, and the playing track fades
			// out from its current level. Clearing _currentId means a later Play of the same id
			// starts it again.
			if (_front != null && _front.isPlaying) SwapToBack();   // 背面へ送り、背面側でフェードアウトさせる
		}

		/// <summary>先読みが済んでいるか。</summary>
		public static bool IsReady(string id) =>
			string.IsNullOrEmpty(id) || _cache.ContainsKey(id);

		/// <summary>フェードの進行。永続ランナーの Update から呼ばれ、2 本の音量を動かす。</summary>
		internal static void Tick(float dt) {
			// Example: at 60 fps with the default 1.2 s fade, step is about 0.0139, so a full fade
			// takes about 72 frames.
			float step = dt / _fadeSec;
			if (_front != null && _front.isPlaying) {                 // フェードイン中の曲を持ち上げる
				_fadeIn = Mathf.MoveTowards(_fadeIn, 1f, step);
				_front.volume = GameSettings.BgmScaled(BaseVolume) * _fadeIn;
			}
			if (_back != null && _back.isPlaying) {                   // フェードアウト中の曲を下げて、下げきったら止める
				_fadeOut = Mathf.MoveTowards(_fadeOut, 0f, step);
				_back.volume = GameSettings.BgmScaled(BaseVolume) * _fadeOut;
				if (_fadeOut <= 0f) _back.Stop();
			}
		}

		static IEnumerator LoadAndMount(string id) {
			var session = _session;
			var req = Resources.LoadAsync<AudioClip>(Root + id);
			yield return req;
			if (session != _session) yield break;
			var clip = req.asset as AudioClip;
			_cache[id] = clip;   // 失敗も記憶する。読めない名札で再生要求が毎回ファイルを探しに行かない
			// If a later Play, Restart or Stop has changed _currentId during the load, the clip is
			// only cached and not played.
			if (_currentId == id) Mount(id, clip);
		}

		static AudioClip LoadSync(string id) {
			if (!_cache.TryGetValue(id, out var clip)) _cache[id] = clip = Resources.Load<AudioClip>(Root + id);
			return clip;
		}

		/// <summary>読み上がった clip を、いま鳴らす側へ掛け渡す。鳴らしていたなら背面へ送って止めつつ下げ、勝者はフェードインでゼロから持ち上げる。</summary>
		static void Mount(string id, AudioClip clip) {
			EnsureSources();
			// 鳴らしている曲があれば背面へ送って止めつつ下げ、勝者はフェードインでゼロから持ち上げる。
			if (_front.isPlaying) SwapToBack();
			// A null clip still sends the playing track to the back, so a missing asset fades the
			// music out rather than keeping the old track.
			if (clip == null) return;        // 読めない名札は鳴らさない
			_front.clip = clip;
			_front.loop = true;
			_front.volume = 0f;
			_fadeIn = 0f;
			_front.Play();
		}

		static void SwapToBack() {
			(_front, _back) = (_back, _front);
			_front.Stop();               // まだ下げ途中だった旧背面は止める。前面へ戻して持ち上げない
			_fadeOut = _fadeIn;          // 背面へ送る瞬間、その音量から下げ始める。0 からにすると分かれ目で音が途切れる
			_fadeIn = 0f;
		}

		static void EnsureSources() {
			if (_front != null && _back != null) return;
			var rt = GlobalRuntime.Instance;
			// Sources are added to the persistent runner's object when it exists. Otherwise they
			// go on one lazily created fallback object, which ResetSession destroys.
			var go = rt != null ? rt.gameObject : _fallback != null ? _fallback : _fallback = new GameObject("BgmFallback");
			_front = go.AddComponent<AudioSource>();
			_back = go.AddComponent<AudioSource>();
			_front.playOnAwake = _back.playOnAwake = false;
			_front.loop = _back.loop = true;
		}

		static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();
	}
}
