// Stand-in for Unity, written from the game's callers: AudioClip, AudioSource (state only; no sound is made) and AudioListener.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }

        // No audio data is held, so there is nothing to load.
        public bool LoadAudioData() => true;
    }

    // Keeps clip, volume, pitch, loop and play state; a clip that does not loop stops when its length has passed.
    public class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_OneShot;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public bool isPlaying => m_Playing || m_OneShot > 0f;

        public void Play() { m_Playing = clip != null; time = 0f; }
        public void Stop() { m_Playing = false; time = 0f; m_OneShot = 0f; }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            m_OneShot = System.Math.Max(m_OneShot, clip.length / System.Math.Max(System.Math.Abs(pitch), 0.01f));
        }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }

        internal void Tick(float dt)
        {
            if (AudioListener.pause) return;
            if (m_OneShot > 0f) m_OneShot = System.Math.Max(0f, m_OneShot - dt);
            if (!m_Playing || clip == null) return;
            time += dt * pitch;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else { m_Playing = false; time = 0f; }
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }
}
