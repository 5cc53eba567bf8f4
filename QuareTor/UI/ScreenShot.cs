/*
 * Copies the last rendered frame into a RenderTexture the caller supplies, and rejects a null
 * target before calling into Unity.
 */
using System;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>画面の撮影。</summary>
    public static class ScreenShot
    {
        /// <summary>最後に描いた画面を target へ写す（WaitForEndOfFrame の後で呼ぶ）。失敗は例外で返す。</summary>
        public static void Capture(RenderTexture target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
        }
    }
}
