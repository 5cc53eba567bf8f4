/*
 * Plays UI sound effects through one lazily created AudioSource that survives scene loads, with
 * clips loaded from Resources on first request and cached by path. The active UiAudioProfile
 * supplies the click and shine paths and volumes. Configure swaps the profile; ResetSession drops
 * the cache and the source, and the next PlayOneShot rebuilds the source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// UI と演出の効果音。クリップは Resources の Audio/Sfx/ から初めて使うときに読み、ない音は null で鳴らさない。
    /// 音量は設定の主音量と効果音量に従う。
    /// </summary>
    public static class UiSfx
    {
        const string Root = "Audio/Sfx/";
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        static AudioSource _source;

        public static UiAudioProfile Profile { get; private set; } = new UiAudioProfile();

        public static AudioClip Shine => Load(Profile.ShinePath);
        public static AudioClip ChoicePick => Load(Root + "decide");
        public static AudioClip Impact => Load(Root + "impact");
        public static AudioClip Sting => Load(Root + "sting");
        public static AudioClip Open => Load(Root + "open");
        public static AudioClip Mystic => Load(Root + "mystic");
        public static float ShineVol => Profile.ShineVolume;
        public static float DecideVol => Profile.DecideVolume;

        public static void Configure(UiAudioProfile profile)
        {
            Profile = profile;
            // Cached clips are dropped so each path is loaded again under the new profile.
            _clips.Clear();
        }

        /// <summary>読んだクリップと再生元を手放す（素材の読み直し・保存先の切替）。</summary>
        public static void ResetSession()
        {
            _clips.Clear();
            // Destroying the GameObject also removes the source; setting the field to null lets
            // PlayOneShot build a new one on its next call.
            if (_source != null) Object.Destroy(_source.gameObject);
            _source = null;
        }

        public static void PlayClick()
        {
            if (Profile.ButtonClicks) PlayOneShot(Load(Profile.ClickPath), Profile.ClickVolume);
        }

        public static void PlayOneShot(AudioClip clip, float volume)
        {
            // A missing clip or a volume of zero or less returns before any source is created.
            if (clip == null || volume <= 0f) return;
            if (_source == null)
            {
                var go = new GameObject("UiSfx");
                Object.DontDestroyOnLoad(go);
                _source = go.AddComponent<AudioSource>();
                _source.playOnAwake = false;
            }
            // Same rule as the line SE: the source carries master x SE, the call carries the gain.
            _source.volume = Mathf.Clamp01(GameSettings.MasterVolume * GameSettings.SeVolume);
            _source.PlayOneShot(clip, volume * GameSettings.SeGain);
        }

        /// <summary>source で鳴らす予定のクリップの音声データを先に読み込んでおく。</summary>
        public static void WarmUp(AudioSource source, params AudioClip[] clips)
        {
            if (source == null) return;
            // Each non-null clip has its audio data loaded; source itself is only checked for
            // null.
            foreach (AudioClip clip in clips)
                if (clip != null) clip.LoadAudioData();
        }

        static AudioClip Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A failed load stores null as well, so a missing clip costs one Resources.Load per
            // path until the cache is cleared.
            if (!_clips.TryGetValue(path, out AudioClip clip)) _clips[path] = clip = Resources.Load<AudioClip>(path);
            return clip;
        }
    }
}
