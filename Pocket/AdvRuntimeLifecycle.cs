/*
 * Resets the shared playback and save services at the start and end of a play session. Begin
 * discards save caches and system save state before resetting playback. End flushes pending writes
 * first and resets playback even if flushing throws.
 */
using UnityEngine;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>再生セッション全体の始端と終端</summary>
    internal static class AdvRuntimeLifecycle
    {
        public static void Begin()
        {
            SaveStore.PrepareDirectoryChange();
            SaveStore.ResetCaches();
            SystemSaveRepository.Reset();
            ResetPlayback();
        }

        public static void End()
        {
            try
            {
                SaveStore.DrainPendingWrites();
                SystemSaveRepository.FlushLoaded();
            }
            finally { ResetPlayback(); }
        }

        private static void ResetPlayback()
        {
            GameFlowRuntime.Reset();
            ScreenActivity.Reset();
            Bgm.ResetSession();
            LoopSe.ResetSession();
            UiSfx.ResetSession();
            ScreenTransitions.ResetSession();
            UiInputProfile.ResetSession();
            // Also lifts any global audio pause left over from the session.
            AudioListener.pause = false;
        }
    }
}
