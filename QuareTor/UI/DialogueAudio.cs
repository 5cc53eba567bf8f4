/*
 * Owns the audio sources dialogue plays through: one for scene effects, one for line accents, one
 * for voice, and one more per line clip, created on demand. Ensure must attach these to a host
 * first; until then every play call does nothing. It also adds a DialogueAudioUpdater whose Update
 * calls TickVolumes every frame, so volume-setting changes reach sources already playing. Warm and
 * WarmVoice start coroutines on the host that preload the clip ids a list of lines refers to.
 */
using System.Collections.Generic;
using QuareTor.Data;
using UnityEngine;
namespace QuareTor.UI
{
    internal sealed class DialogueAudio
    {
        private AudioSource _sceneSe, _lineSe, _voice;
        /// <summary>
        /// Keyed by clip; these sources live on _lineSe's GameObject, and entries are replaced but
        /// never removed.
        /// </summary>
        private readonly Dictionary<AudioClip, AudioSource> _lineSources =
            new Dictionary<AudioClip, AudioSource>();
        private DialogueAudioUpdater _updater;
        /// <summary>
        /// Unscaled volumes from the last PlayVoice and PlayScene, kept so TickVolumes can reapply
        /// the current settings to them.
        /// </summary>
        private float _voiceBase = 1f, _sceneBase = 1f;
        /// <summary>
        /// Each source and the updater is created only when missing, so repeated calls reuse them;
        /// the warm-up calls run every time.
        /// </summary>
        public void Ensure(MonoBehaviour host)
        {
            if (host == null) return;
            if (_updater == null)
            {
                _updater = host.gameObject.AddComponent<DialogueAudioUpdater>();
                _updater.Audio = this;
            }
            if (_sceneSe == null) { _sceneSe = host.gameObject.AddComponent<AudioSource>(); _sceneSe.playOnAwake = false; }
            if (_lineSe == null) { _lineSe = host.gameObject.AddComponent<AudioSource>(); _lineSe.playOnAwake = false; }
            if (_voice == null) { _voice = host.gameObject.AddComponent<AudioSource>(); _voice.playOnAwake = false; }
            UiSfx.WarmUp(_lineSe, UiSfx.Impact, UiSfx.Sting, UiSfx.Open);
            UiSfx.WarmUp(_sceneSe, UiSfx.Mystic);
        }
        public void Warm(MonoBehaviour host, List<DialogueLine> lines)
        {
            if (host == null || lines == null) return;
            var ids = new List<string>();
            foreach (var ln in lines) if (ln != null && !string.IsNullOrEmpty(ln.seId)) ids.Add(ln.seId);
            if (ids.Count > 0) host.StartCoroutine(LineSeLibrary.WarmAsync(ids));
        }
        public void PlayVoice(string id, float volume)
        {
            if (_voice == null) return;
            // Any current voice stops first, so an empty id or a zero volume leaves voice silent.
            if (_voice.isPlaying) _voice.Stop();
            if (string.IsNullOrEmpty(id) || volume <= 0f) return;
            var c = LineSeLibrary.Voice(id);
            if (c == null) return;
            _voice.clip = c;
            _voice.pitch = 1f;
            _voiceBase = volume;
            _voice.volume = GameSettings.VoiceScaled(volume);
            _voice.Play();
        }
        public float VoiceRemaining
        {
            // Seconds left on the playing voice clip, floored at 0, and 0 when idle or without a
            // clip.
            get { return _voice != null && _voice.isPlaying && _voice.clip != null ? Mathf.Max(0f, _voice.clip.length - _voice.time) : 0f; }
        }
        public bool VoicePlaying { get { return _voice != null && _voice.isPlaying; } }
        public void StopVoice()
        {
            if (_voice != null) _voice.Stop();
        }
        // Resolves the clip first so callers can keep an already-playing voice
        // alive when this returns false.
        public bool ReplayVoice(string id, float volume)
        {
            if (_voice == null || string.IsNullOrEmpty(id) || volume <= 0f
                || LineSeLibrary.Voice(id) == null)
                return false;
            PlayVoice(id, volume);
            return true;
        }
        internal void TickVolumes()
        {
            SetVolume(_voice, GameSettings.VoiceScaled(_voiceBase));
            SetVolume(_sceneSe, GameSettings.SeScaled(_sceneBase));
            // Line sources get master times SE volume directly, because their per-play level is
            // passed to PlayOneShot instead.
            float se = GameSettings.MasterVolume * GameSettings.SeVolume;
            SetVolume(_lineSe, se);
            foreach (var source in _lineSources.Values) SetVolume(source, se);
        }
        private static void SetVolume(AudioSource source, float volume)
        {
            // Skips the write when the volume is approximately unchanged.
            float target = Mathf.Clamp01(volume);
            if (source != null && !Mathf.Approximately(source.volume, target))
                source.volume = target;
        }
        public void WarmVoice(MonoBehaviour host, List<DialogueLine> lines)
        {
            if (host == null || lines == null) return;
            var ids = new List<string>();
            foreach (var ln in lines) if (ln != null && !string.IsNullOrEmpty(ln.voiceId)) ids.Add(ln.voiceId);
            if (ids.Count > 0) host.StartCoroutine(LineSeLibrary.WarmVoiceAsync(ids));
        }
        // One source per clip; a clip still playing is not retriggered; missing ids are no-ops.
        public void PlayLine(string id, float volume)
        {
            if (_lineSe == null || string.IsNullOrEmpty(id) || volume <= 0f) return;
            var c = LineSeLibrary.Clip(id);
            if (c == null) return;
            AudioSource source;
            // A stored source that Unity has destroyed compares equal to null, so a new one is
            // created and stored in its place.
            if (!_lineSources.TryGetValue(c, out source) || source == null)
            {
                source = _lineSe.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                _lineSources[c] = source;
                UiSfx.WarmUp(source, c);
            }
            else if (source.isPlaying)
                return;
            source.pitch = 1f;
            SetVolume(source, GameSettings.MasterVolume * GameSettings.SeVolume);
            // The source volume carries the global settings, and the per-play level goes into
            // PlayOneShot scaled by SeGain.
            source.PlayOneShot(c, volume * GameSettings.SeGain);
        }
        /// <summary>
        /// Halts every source but keeps the sources, their clips and the per-clip dictionary for
        /// reuse.
        /// </summary>
        public void Stop()
        {
            if (_voice != null && _voice.isPlaying) _voice.Stop();
            if (_sceneSe != null && _sceneSe.isPlaying) _sceneSe.Stop();
            if (_lineSe != null && _lineSe.isPlaying) _lineSe.Stop();
            foreach (var source in _lineSources.Values)
                if (source != null) source.Stop();
        }
        public void PlayScene(AudioClip clip, float volume)
        {
            if (_sceneSe == null || clip == null) return;
            _sceneSe.clip = clip;
            _sceneSe.pitch = 1f;
            // The unscaled level is remembered so TickVolumes can reapply settings while the clip
            // plays.
            _sceneBase = volume;
            _sceneSe.volume = GameSettings.SeScaled(volume);
            _sceneSe.Play();
        }
        public void PlayAccent(AudioClip clip, float volume)
        {
            if (_lineSe == null || clip == null) return;
            _lineSe.pitch = 1f;
            SetVolume(_lineSe, GameSettings.MasterVolume * GameSettings.SeVolume);
            // Uses PlayOneShot on the shared accent source, so accents can overlap; there is no
            // still-playing check as in PlayLine.
            _lineSe.PlayOneShot(clip, volume * GameSettings.SeGain);
        }
    }
}
