/*
 * Manages slot thumbnails on disk and in memory, and a picture counts only when its stamp equals
 * the slot's current thumbnail revision. Synchronous reads go through SaveThumbnailCache, which
 * calls ReadPng. List screens call ReadForDisplay, which starts background file reads;
 * PumpDisplayRead later hands the finished reads to the cache one per call. Writes run either
 * directly or through the save write queue, and a successful write puts its bytes into the cache
 * and drops any pending read for that slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>
    /// スロットのサムネイル。ディスクでは本体の隣の .png と、どのセーブの絵かを示す
    /// .png.stamp (そのセーブの savedUtcTicks) を持つ。メモリ側は SaveThumbnailCache。
    /// </summary>
    internal static class SaveThumbnailRepository
    {
        /// <summary>
        /// The cache calls ReadPng whenever it needs bytes it does not hold.
        /// </summary>
        static readonly SaveThumbnailCache _cache = new SaveThumbnailCache(ReadPng);
        // 一覧表示用の裏読み。終わったスロットは _ready に入る (絵が無いと分かった場合も)。
        static readonly Dictionary<int, Task<Thumb>> _reads = new Dictionary<int, Task<Thumb>>();
        static readonly HashSet<int> _ready = new HashSet<int>();

        internal static int ThumbReads { get; private set; }
        internal static int ThumbWrites { get; private set; }
        internal static int ThumbDecodes => _cache.ThumbDecodes;

        sealed class Thumb
        {
            internal byte[] Png;
            internal string Stamp;
        }

        /// <summary>
        /// Reads that are already running still finish, but their results are no longer collected.
        /// </summary>
        internal static void ResetCaches()
        {
            _cache.Clear();
            _reads.Clear();
            _ready.Clear();
            ThumbReads = ThumbWrites = 0;
        }

        /// <summary>スロットの絵を忘れる。次の表示でディスクから読み直す。</summary>
        internal static void Refresh(int slot)
        {
            _cache.Refresh(slot);
            _reads.Remove(slot);
            _ready.Remove(slot);
        }

        /// <summary>
        /// Used after a write: the cache takes the new bytes, and any older background read for the
        /// slot is forgotten so it cannot replace them.
        /// </summary>
        internal static void AcceptWritten(int slot, byte[] png)
        {
            _cache.AcceptWritten(slot, png);
            _reads.Remove(slot);
            _ready.Remove(slot);
        }

        /// <summary>
        /// ワーカースレッドで呼ばれる (Unity API 不可)。失敗は例外で返す。
        /// 絵を先に、札を後に置くので、札が合っていれば絵もそのセーブのもの。
        /// </summary>
        internal static void WriteFile(string path, byte[] png, long revision)
        {
            Replace(path, png);
            Replace(path + ".stamp", System.Text.Encoding.UTF8.GetBytes(revision.ToString()));
        }

        static void Replace(string path, byte[] bytes)
        {
            // Writing to a .tmp file first and then moving it over the target keeps a partly
            // written file from taking the real name.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }

        static Thumb ReadFiles(string path)
        {
            // Both files must exist; a picture without a stamp is treated as absent.
            if (!File.Exists(path) || !File.Exists(path + ".stamp")) return null;
            return new Thumb { Png = File.ReadAllBytes(path), Stamp = File.ReadAllText(path + ".stamp") };
        }

        // 札が今のセーブと合う絵だけを、そのスロットの絵とみなす。
        static bool Matches(int slot, Thumb thumb) =>
            thumb != null && thumb.Stamp == SaveSlotRepository.ThumbnailRevision(slot).ToString();

        /// <summary>
        /// Returns null when the files are missing, the stamp is stale, or reading fails with an
        /// I/O or access error; other exceptions propagate.
        /// </summary>
        static byte[] ReadPng(int slot)
        {
            ThumbReads++;
            try
            {
                var thumb = ReadFiles(SaveStore.ThumbPath(slot));
                return Matches(slot, thumb) ? thumb.Png : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[Save] サムネイル読込失敗: slot={slot} {e.Message}");
                return null;
            }
        }

        internal static void WriteThumb(int slot, byte[] png)
        {
            // Queued writes finish first, so an earlier queued write for this slot cannot land
            // after this one.
            SaveStore.DrainPendingWrites();
            try
            {
                WriteFile(SaveStore.ThumbPath(slot), png, SaveSlotRepository.ThumbnailRevision(slot));
                ThumbWrites++;
                AcceptWritten(slot, png);
            }
            catch (Exception e)
            {
                // A failure is recorded in SaveStore.LastError and logged rather than thrown, and
                // the cache keeps its previous state.
                SaveStore.LastError = SaveStore.SaveError;
                Debug.LogWarning($"[Save] サムネイル書込失敗: slot={slot} {e.Message}");
            }
        }

        /// <summary>
        /// 裏で書く。revision (既定は今のセーブ) がもう求められていなければ、古いセーブの絵として捨てる。
        /// </summary>
        internal static void WriteThumbAsync(int slot, byte[] png, long? revision = null)
        {
            // The write is dropped at once when its revision is not the slot's requested one, e.g.
            // revision 4 is passed while 5 is requested.
            long stamp = revision ?? SaveSlotRepository.RequestedRevision(slot);
            if (stamp != SaveSlotRepository.RequestedRevision(slot)) return;
            // The path is resolved before queuing, so the worker only touches files.
            var path = SaveStore.ThumbPath(slot);
            SaveStore.EnqueueWrite(() => { WriteFile(path, png, stamp); return null; }, error =>
            {
                if (error != null) return;
                ThumbWrites++;
                // A newer save may have replaced the slot meanwhile; its picture is then read again.
                if (stamp == SaveSlotRepository.ThumbnailRevision(slot)) AcceptWritten(slot, png);
                else Refresh(slot);
            });
        }

        internal static Sprite ReadThumbSprite(int slot) => _cache.ReadThumbSprite(slot);
        internal static void BindThumb(Image image, int slot) => _cache.BindThumb(image, slot);
        internal static void BindSprite(Image image, Sprite sprite) => _cache.BindSprite(image, sprite);
        internal static void RetainThumb(Sprite sprite) => _cache.RetainThumb(sprite);
        internal static void ReleaseThumb(Sprite sprite) => _cache.ReleaseThumb(sprite);

        /// <summary>待たずに返す。読込中や絵が無いときは null。</summary>
        internal static Sprite ReadForDisplay(int slot)
        {
            if (_cache.TryGet(slot, out var sprite)) return sprite;
            // Bytes written in this session are decoded at once.
            if (_cache.HasBytes(slot)) return _cache.ReadThumbSprite(slot);
            // A read starts only once per slot until Refresh, AcceptWritten or ResetCaches clears
            // its entry; slots already read, with or without a picture, return null without
            // reading again.
            if (!_ready.Contains(slot) && !_reads.ContainsKey(slot))
            {
                var path = SaveStore.ThumbPath(slot);
                _reads[slot] = Task.Run(() => ReadFiles(path));
            }
            return null;
        }

        internal static bool DisplayReady(int slot) =>
            _ready.Contains(slot) || _cache.TryGet(slot, out _) || _cache.HasBytes(slot);

        /// <summary>
        /// 1 回に 1 件、読み終えた絵を取り込む。表示中のページのスロットを先にする。true なら再描画。
        /// </summary>
        internal static bool PumpDisplayRead(int page)
        {
            // The first completed read is taken, then replaced by one whose slot is on the given
            // page, and the loop stops at the first on-page slot.
            int slot = -1;
            foreach (var pair in _reads)
            {
                if (!pair.Value.IsCompleted) continue;
                if (slot < 0 || OnPage(pair.Key, page)) slot = pair.Key;
                if (OnPage(slot, page)) break;
            }
            if (slot < 0) return false;
            var read = _reads[slot];
            _reads.Remove(slot);
            // The slot is marked ready even when the read failed or found nothing, so
            // ReadForDisplay does not retry it.
            _ready.Add(slot);
            if (read.IsFaulted)
            {
                Debug.LogWarning($"[Save] サムネイル読込失敗: slot={slot} {read.Exception.GetBaseException().Message}");
                return true;
            }
            if (read.Result != null) ThumbReads++;
            // A stale picture is discarded here, and the slot stays ready with no picture.
            if (Matches(slot, read.Result))
            {
                _cache.AcceptRead(slot, read.Result.Png);
                _cache.ReadThumbSprite(slot);
            }
            return true;
        }

        /// <summary>
        /// Slot 0 counts as on every page; slot n from 1 is on page (n - 1) / PageSize, e.g. with
        /// PageSize 6, slot 7 is on page 1.
        /// </summary>
        static bool OnPage(int slot, int page) => slot == 0 || (slot - 1) / SaveSlotsUi.PageSize == page;
    }
}
