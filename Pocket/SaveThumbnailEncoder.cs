/*
 * Turns the current screen texture into a 320×180 PNG for a save slot, along one of two paths. The
 * synchronous path blits into a temporary render texture, reads it back with ReadPixels into a
 * reused Texture2D and encodes on the calling thread. The asynchronous path blits into a render
 * texture that is kept between calls and asks the GPU for an async readback. The caller must run
 * the coroutine it gets back, which waits for the GPU, copies the bytes, removes alpha and encodes
 * on a worker task. onDone is called from the coroutine, not the worker, and two counters record
 * which path produced each thumbnail.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Pocket
{
    /// <summary>セーブ用サムネイルの変換・GPU 読み戻し・read-back 統計。</summary>
    internal static class SaveThumbnailEncoder
    {
        internal static Texture2D ThumbPixels => _thumbPixels;
        private static Texture2D _thumbPixels;
        const int ThumbW = 320, ThumbH = 180;
        static RenderTexture _thumbRt;              // 非同期読み出し用に使い回す

        /// <summary>
        /// いま映している画面を PNG にする（320×180 で足りる——見せる場所が
        /// 小さいのに 1280×720 にするのはファイルが重いだけ）。
        /// </summary>
        public static byte[] EncodeThumb(Texture screen)
        {
            if (screen == null) return null;
            // The temporary texture is released and the previous active render texture restored in
            // finally, on success and on failure.
            var rt = RenderTexture.GetTemporary(ThumbW, ThumbH, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(screen, rt);
                RenderTexture.active = rt;

                // ReadPixels の出力先（_thumbPixels）だけを保持する。
                if (_thumbPixels == null)
                    _thumbPixels = new Texture2D(ThumbW, ThumbH, TextureFormat.RGB24, false);
                // Reads from RenderTexture.active, which is why rt must be made active first.
                _thumbPixels.ReadPixels(new Rect(0, 0, ThumbW, ThumbH), 0, 0, false);
                return _thumbPixels.EncodeToPNG();
            }
            catch (Exception e)
            {
                // サムネイルの失敗でセーブ本体を落とさない
                Debug.LogWarning($"[Save] サムネイル生成に失敗: {e.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Counted differently: the sync counter rises on each fallback whether or not encoding
        /// worked, the async one only when a PNG was produced.
        /// </summary>
        internal static int ThumbAsyncReadbacks { get; private set; }
        internal static int ThumbSyncReadbacks { get; private set; }
        internal static void ResetThumbCounters() => ThumbAsyncReadbacks = ThumbSyncReadbacks = 0;

        /// <summary>
        /// 非同期読み出しが使えるときは、GPU の完了と、読み出したバイト配列の CPU エンコードの
        /// 両方を終えてから通知するコルーチンを返す。非対応機器では同期経路でその場で通知し、
        /// null を返す。失敗時も null で通知する。
        /// </summary>
        public static IEnumerator EncodeThumbAsync(Texture screen, Action<byte[]> onDone)
        {
            // With no screen or no callback it returns null and onDone is never called.
            if (screen == null || onDone == null) return null;
            if (SystemInfo.supportsAsyncGPUReadback &&
                TryStartThumbReadback(screen, out var readback))
            {
                // Nothing further happens, and onDone is not called, until the caller runs this
                // coroutine.
                return WaitThumbReadback(readback, onDone);
            }

            ThumbSyncReadbacks++;
            onDone(EncodeThumb(screen));
            return null;
        }

        private static IEnumerator WaitThumbReadback(
            AsyncGPUReadbackRequest readback, Action<byte[]> onDone)
        {
            // GPU の完了だけをフレームへ譲り、CPU エンコードはワーカーで実行する。
            // 呼出しスレッドでは Wait しない。
            while (!readback.done) yield return null;
            // The managed copy is what the worker task reads.
            var rgba = CopyThumbReadback(readback);
            if (rgba == null) { onDone(null); yield break; }
            var encoding = Task.Run(() => EncodePixels(rgba));
            while (!encoding.IsCompleted) yield return null;
            // EncodePixels catches its own exceptions, so an encoding failure arrives here as an
            // error text and a null PNG.
            var (png, error) = encoding.GetAwaiter().GetResult();
            if (error != null)
                Debug.LogWarning($"[Save] サムネイル生成に失敗: {error}");
            if (png != null) ThumbAsyncReadbacks++;
            onDone(png);
        }

        private static bool TryStartThumbReadback(
            Texture screen, out AsyncGPUReadbackRequest request)
        {
            request = default;
            var prev = RenderTexture.active;
            try
            {
                // Created once and kept, hidden and not saved with the scene, so later readbacks
                // reuse it.
                if (_thumbRt == null)
                {
                    _thumbRt = new RenderTexture(ThumbW, ThumbH, 0, RenderTextureFormat.ARGB32,
                        RenderTextureReadWrite.sRGB)
                    {
                        name = "SaveThumb",
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    _thumbRt.Create();
                }
                Graphics.Blit(screen, _thumbRt);
                // RGBA32 gives 4 bytes per pixel, which CopyThumbReadback and EncodePixels assume.
                request = AsyncGPUReadback.Request(
                    _thumbRt, 0, TextureFormat.RGBA32);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Save] サムネイルの非同期読み出しを開始できない: {e.Message}");
                return false;
            }
            finally { RenderTexture.active = prev; }
        }

        private static byte[] CopyThumbReadback(AsyncGPUReadbackRequest request)
        {
            if (request.hasError) return null;
            try
            {
                NativeArray<byte> data = request.GetData<byte>();
                // At least 320 × 180 × 4 = 230,400 bytes are required; anything shorter counts as
                // a failure.
                if (data.Length < ThumbW * ThumbH * 4) return null;
                var rgba = new byte[data.Length];
                data.CopyTo(rgba);
                return rgba;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Save] サムネイル生成に失敗: {e.Message}");
                return null;
            }
        }

        private static (byte[], string) EncodePixels(byte[] rgba)
        {
            try
            {
                // Alpha は使わないため捨てて RGB にする。
                var rgb = new byte[ThumbW * ThumbH * 3];
                // source moves 4 bytes per pixel and target 3, so 57,600 pixels become 172,800 RGB
                // bytes, encoded with a row stride of 960 bytes.
                int source = 0;
                for (int target = 0; target < rgb.Length; target += 3)
                {
                    rgb[target] = rgba[source];
                    rgb[target + 1] = rgba[source + 1];
                    rgb[target + 2] = rgba[source + 2];
                    source += 4;
                }
                return (ImageConversion.EncodeArrayToPNG(
                    rgb, GraphicsFormat.R8G8B8_UNorm, ThumbW, ThumbH, ThumbW * 3), null);
            }
            catch (Exception e) { return (null, e.Message); }
        }
    }
}
