/*
 * Component added by DialogueAudio.Ensure whose Update reapplies volume settings every frame while
 * Audio is set.
 */
using UnityEngine;
namespace QuareTor.UI
{
    internal sealed class DialogueAudioUpdater : MonoBehaviour
    {
        internal DialogueAudio Audio;
        private void Update() { if (Audio != null) Audio.TickVolumes(); }
    }
}
