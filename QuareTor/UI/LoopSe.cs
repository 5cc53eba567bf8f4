/*
 * Plays two looping audio channels through one persistent player object, driven by a list of
 * leases. Acquire appends a lease and Dispose removes it. The last lease in the list owns
 * playback, and any change to the owner's settings or to the list calls Apply. Apply creates the
 * player on demand, switches the clip on each channel and then sets volumes through Tick. A lease
 * that is not the owner still records its ids and volumes, and those become audible once every
 * lease added after it has been disposed. The player's Update reapplies volumes every frame so
 * settings changes take effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 2 チャンネルの常駐ループ音（Resources の Audio/Loop/）。画面ごとに Lease を取り、鳴るのは最後に取った
    /// 生きている Lease の指定だけ。ID が VoiceLoopPrefixes のどれかで始まるループはボイスとして扱い、
    /// ボイス音量と VoiceLoopGain を掛ける。
    /// </summary>
    public static class LoopSe
    {
        const string Root = "Audio/Loop/";
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        static readonly List<Lease> _leases = new List<Lease>();
        static Player _player;

        public static string[] VoiceLoopPrefixes { get; set; } = Array.Empty<string>();
        public static float VoiceLoopGain { get; set; } = 1f;

        /// <summary>画面ひとつぶんの鳴らし方。Dispose で手放すと、前の Lease の指定へ戻る。</summary>
        public sealed class Lease : IDisposable
        {
            /// <summary>
            /// These are indexed by channel, so a channel outside 0..1 throws.
            /// </summary>
            internal readonly string[] Ids = new string[2];
            internal readonly float[] Volumes = new float[2];

            /// <summary>channel（0 か 1）で id を volume で鳴らす。null なら止める。毎フレーム呼んでよい。</summary>
            public void Play(int channel, string id, float volume)
            {
                Ids[channel] = string.IsNullOrEmpty(id) ? null : id;
                Volumes[channel] = volume;
                // A lease that is not the owner only stores the values, and they take effect when
                // it becomes the owner.
                if (Owner == this) Apply();
            }

            public void Dispose()
            {
                // Remove returns false on a second Dispose, so playback is not reapplied again.
                // Disposing a lease that is not the owner reapplies with the same owner.
                if (_leases.Remove(this)) Apply();
            }
        }

        public static Lease Acquire()
        {
            var lease = new Lease();
            _leases.Add(lease);
            Apply();
            return lease;
        }

        /// <summary>
        /// The owner is the most recently acquired lease that is still alive. Disposing a lease in
        /// the middle of the list leaves the top lease in charge.
        /// </summary>
        static Lease Owner => _leases.Count > 0 ? _leases[_leases.Count - 1] : null;

        /// <summary>すべての Lease とクリップを手放して音を止める。</summary>
        public static void ResetSession()
        {
            _leases.Clear();
            _clips.Clear();
            // Destruction is deferred until the end of the frame, but clearing the field makes the
            // next Apply build a fresh player.
            if (_player != null) UnityEngine.Object.Destroy(_player.gameObject);
            _player = null;
        }

        public static IEnumerator WarmAsync(string[] ids)
        {
            foreach (string id in ids)
            {
                if (string.IsNullOrEmpty(id) || _clips.ContainsKey(id)) continue;
                ResourceRequest request = Resources.LoadAsync<AudioClip>(Root + id);
                yield return request;
                // This cache is keyed by id rather than by path, and a missing asset is cached as
                // null.
                _clips[id] = request.asset as AudioClip;
            }
        }

        static AudioClip Clip(string id)
        {
            // A clip that fails to load is cached as null, and Apply then stops that channel.
            if (!_clips.TryGetValue(id, out AudioClip clip)) _clips[id] = clip = Resources.Load<AudioClip>(Root + id);
            return clip;
        }

        // Makes both channels play what the owning lease asks for; a clip already looping keeps going.
        static void Apply()
        {
            Lease owner = Owner;
            // With no owner and no player there is nothing to stop, so no object is created.
            if (owner == null && _player == null) return;
            if (_player == null)
            {
                var go = new GameObject("LoopSe");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _player = go.AddComponent<Player>();
            }
            for (int ch = 0; ch < 2; ch++)
            {
                AudioSource source = _player.Source(ch);
                // With no owner, both channels resolve to no clip and stop.
                AudioClip clip = owner?.Ids[ch] != null ? Clip(owner.Ids[ch]) : null;
                if (clip == null)
                {
                    if (source.isPlaying) source.Stop();
                    source.clip = null;
                }
                else if (source.clip != clip || !source.isPlaying)
                {
                    source.clip = clip;
                    source.loop = true;
                    source.Play();
                }
            }
            // Volumes are set in the same call that starts or switches the clips, without waiting
            // for the player's next Update.
            _player.Tick();
        }

        static bool IsVoice(string id)
        {
            foreach (string prefix in VoiceLoopPrefixes)
                if (!string.IsNullOrEmpty(prefix) && id.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>音源を持ち、設定の音量の変化を毎フレーム反映する。</summary>
        sealed class Player : MonoBehaviour
        {
            readonly AudioSource[] _sources = new AudioSource[2];

            internal AudioSource Source(int ch)
            {
                if (_sources[ch] == null)
                {
                    _sources[ch] = gameObject.AddComponent<AudioSource>();
                    _sources[ch].playOnAwake = false;
                }
                return _sources[ch];
            }

            void Update() => Tick();

            internal void Tick()
            {
                Lease owner = Owner;
                for (int ch = 0; ch < 2; ch++)
                {
                    string id = owner?.Ids[ch];
                    // A channel without an id keeps its last volume, which has no effect because
                    // Apply stopped it.
                    if (id == null) continue;
                    float volume = owner.Volumes[ch];
                    // With volume 0.5, VoiceLoopGain 2 and master and voice volume both 1, a voice
                    // loop plays at 1.0. Master 0.5 gives 0.5, and turning voice off gives 0.
                    Source(ch).volume = Mathf.Clamp01(IsVoice(id)
                        ? GameSettings.VoiceScaled(volume * VoiceLoopGain)
                        : GameSettings.SeScaled(volume));
                }
            }
        }
    }
}
