/*
 * Manages manual save slots. For the slot list, reads are cached per slot; a background read can
 * be started for a slot, and PumpDisplayRead moves one finished result into the caches per call.
 * Writes stamp a copy of the data and run either at once or through SaveStore's write queue, then
 * AcceptWrite updates the caches. Import places a save in the first fully empty slot from 1 to 15.
 * The static dictionaries hold the shared state: parsed data, file existence, validation errors,
 * pending revisions and in-flight reads. _readEpoch rises on every write, refresh, reset and
 * import, so background reads begun before then are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Pocket
{
    /// <summary>手動セーブ枠の読み書き。一覧表示用の読込みはキャッシュし、裏で読んで少しずつ取り込む。</summary>
    internal static class SaveSlotRepository
    {
        /// <summary>
        /// Each display read records the epoch at which it started, and PumpDisplayRead discards it
        /// if the epoch has moved on, so older file text never replaces newer cached data.
        /// </summary>
        static long _readEpoch;

        /// <summary>
        /// At most one read per slot is in flight, because TryReadForDisplay only starts a read
        /// when none is present.
        /// </summary>
        static readonly Dictionary<int, DisplayRead> _displayReads = new Dictionary<int, DisplayRead>();
        /// <summary>
        /// Realtime (Time.realtimeSinceStartup) after which a slot whose body could not be opened
        /// may be read again.
        /// </summary>
        static readonly Dictionary<int, float> _displayRetryAt = new Dictionary<int, float>();
        internal static float DisplayRetrySec = 0.5f;
        /// <summary>
        /// A null value is a real entry meaning the slot was read and holds nothing usable, so code
        /// tests presence with ContainsKey or TryGetValue, not by the value.
        /// </summary>
        static readonly Dictionary<int, GameSaveData> _slotCache = new Dictionary<int, GameSaveData>();
        static readonly Dictionary<int, bool> _existsCache = new Dictionary<int, bool>();
        /// <summary>
        /// Caches SaveStore.ValidateForLoad results, including null for "no error".
        /// </summary>
        static readonly Dictionary<int, string> _loadErrors = new Dictionary<int, string>();
        /// <summary>
        /// savedUtcTicks of the latest queued async write per slot; RequestedRevision reports it
        /// until AcceptWrite sees that same write finish.
        /// </summary>
        static readonly Dictionary<int, long> _pendingRevisions = new Dictionary<int, long>();

        /// <summary>
        /// Both counters are reset by ResetCaches; SlotReads counts successful file reads and
        /// ExistsChecks counts uncached File.Exists probes.
        /// </summary>
        internal static int SlotReads { get; private set; }
        internal static int ExistsChecks { get; private set; }

        /// <summary>
        /// Returns true only when the slot is already cached. Otherwise it starts a background read
        /// (unless a retry wait is still running) and returns false, and the caller must call
        /// PumpDisplayRead and ask again. Even on true, data is null when the slot is empty or
        /// fails validation.
        /// </summary>
        internal static bool TryReadForDisplay(int slot, out GameSaveData data)
        {
            data = null;
            if (_slotCache.ContainsKey(slot))
            {
                data = ReadGameForDisplay(slot);
                return true;
            }
            if (!_displayReads.ContainsKey(slot))
            {
                float retryAt;
                if (_displayRetryAt.TryGetValue(slot, out retryAt) && Time.realtimeSinceStartup < retryAt)
                    return false;
                _displayRetryAt.Remove(slot);
                // The path is resolved on the calling thread, so the worker task never calls into
                // SaveStore.
                var path = SaveStore.SlotPath(slot);
                _displayReads[slot] = new DisplayRead
                {
                    Epoch = _readEpoch,
                    Task = Task.Run(() => ReadDisplayTexts(path)),
                };
            }
            return false;
        }

        /// <summary>
        /// Runs on a worker thread. The backup is read unless the body failed to open; a missing
        /// body is not a failure, so its backup is still read.
        /// </summary>
        static ReadTexts ReadDisplayTexts(string path)
        {
            var result = new ReadTexts();
            result.Body = ReadText(path, out result.BodyFailed);
            if (!result.BodyFailed)
                result.Backup = ReadText(path + ".bak", out _);
            return result;

            // IOExceptions are retried with 20, 40, 60… ms pauses until attempt reaches
            // AtomicSaveFile.ReadAttempts. Any other error, or the last IOException, returns null
            // and counts as failed only if the file still exists, so a file deleted during the
            // read counts as absent.
            string ReadText(string candidate, out bool failed)
            {
                failed = false;
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        if (!File.Exists(candidate))
                            return null;
                        // Set when either file is found, because both reads share the same result.
                        result.Exists = true;
                        // Sharing ReadWrite and Delete lets a writer replace or remove the file
                        // while it is being read.
                        using (var stream = new FileStream(candidate, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        using (var reader = new StreamReader(stream))
                        {
                            var text = reader.ReadToEnd();
                            result.Reads++;
                            return text;
                        }
                    }
                    catch (IOException) when (attempt < AtomicSaveFile.ReadAttempts)
                    {
                        Thread.Sleep(20 * attempt);
                    }
                    catch
                    {
                        failed = File.Exists(candidate);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Does at most one step per call. It returns true when a slot's state changed in a way the
        /// caller may redraw for: a retry wait ended, so TryReadForDisplay may start again, or a
        /// read was cached or dropped. It returns false when nothing finished or a body failed to
        /// open.
        /// </summary>
        internal static bool PumpDisplayRead()
        {
            var retrySlot = -1;
            foreach (var pair in _displayRetryAt)
            {
                if (Time.realtimeSinceStartup >= pair.Value)
                {
                    retrySlot = pair.Key;
                    break;
                }
            }
            if (retrySlot >= 0)
            {
                _displayRetryAt.Remove(retrySlot);
                return true;
            }

            var slot = -1;
            DisplayRead read = null;
            foreach (var pair in _displayReads)
            {
                if (pair.Value.Task.IsCompleted)
                {
                    slot = pair.Key;
                    read = pair.Value;
                    break;
                }
            }
            if (read == null)
                return false;
            _displayReads.Remove(slot);
            // Results for slots cached since the read began, or from an older epoch, are dropped
            // unread.
            if (_slotCache.ContainsKey(slot) || read.Epoch != _readEpoch)
                return true;

            // The task has completed, so this call does not block.
            var texts = read.Task.GetAwaiter().GetResult();
            SlotReads += texts.Reads;
            // The slot is left uncached, so TryReadForDisplay keeps returning false until the
            // retry time passes.
            if (texts.BodyFailed)
            {
                Debug.LogWarning(string.Format("[Save] 一覧の読込失敗: slot={0} 本体を開けないため、少し待って読み直します", slot));
                _displayRetryAt[slot] = Time.realtimeSinceStartup + DisplayRetrySec;
                return false;
            }
            // The backup is used when the body is missing or will not parse; if neither works,
            // null is cached so the slot shows as empty.
            var data = Parse(texts.Body) ?? Parse(texts.Backup);
            _slotCache[slot] = data;
            _existsCache[slot] = texts.Exists;
            _loadErrors.Remove(slot);
            return true;
        }

        static GameSaveData Parse(string json)
        {
            if (json == null)
                return null;
            try
            {
                return GameSaveData.Parse(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Save] 一覧データの解析失敗: " + e.Message);
                return null;
            }
        }

        public static bool WriteSlot(int slot, AdvSaveData data, byte[] thumbPng = null)
        {
            return WriteGameSlot(slot, GameSaveData.FromDialogue(data), thumbPng);
        }

        /// <summary>
        /// Slot must lie in 0..SaveStore.SlotCount-1.
        /// </summary>
        static bool ValidWrite(int slot, GameSaveData data)
        {
            return data != null && slot >= 0 && slot < SaveStore.SlotCount;
        }

        static SlotWriteResult InvalidWrite(byte[] png)
        {
            // Nothing was written; the second flag only reports whether a non-empty thumbnail was
            // supplied.
            return new SlotWriteResult(false, png != null && png.Length != 0, false, "保存先を確認してください。");
        }

        /// <summary>
        /// Runs once per write, after Execute. The pending revision is cleared only if it belongs
        /// to this write: if A (ticks 10) and then B (ticks 11) are queued, accepting A finds 11
        /// and keeps it.
        /// </summary>
        static void AcceptWrite(int slot, SlotWrite write)
        {
            _readEpoch++;
            long pending;
            if (_pendingRevisions.TryGetValue(slot, out pending) && pending == write.Snapshot.savedUtcTicks)
                _pendingRevisions.Remove(slot);
            if (write.Result.SlotWritten)
            {
                // The cache takes the stamped snapshot that was written, not the caller's object.
                _slotCache[slot] = write.Snapshot;
                _existsCache[slot] = true;
                _loadErrors.Remove(slot);
                SaveThumbnailRepository.Refresh(slot);
            }
            if (write.Result.ThumbnailWritten)
                SaveThumbnailRepository.AcceptWritten(slot, write.Png);
        }

        /// <summary>
        /// Zero when the slot has no data.
        /// </summary>
        internal static long ThumbnailRevision(int slot)
        {
            return ReadRaw(slot)?.savedUtcTicks ?? 0L;
        }

        internal static long RequestedRevision(int slot)
        {
            long pending;
            return _pendingRevisions.TryGetValue(slot, out pending) ? pending : ThumbnailRevision(slot);
        }

        /// <summary>
        /// Forgets the slot's cached data, existence and error so the next read goes to disk.
        /// In-flight display reads are not removed, but the epoch bump makes PumpDisplayRead drop
        /// them.
        /// </summary>
        public static void RefreshSlot(int slot)
        {
            _readEpoch++;
            SaveStore.DrainPendingWrites();
            _displayRetryAt.Remove(slot);
            _slotCache.Remove(slot);
            _loadErrors.Remove(slot);
            _existsCache.Remove(slot);
            SaveThumbnailRepository.Refresh(slot);
        }

        internal static void ResetCaches()
        {
            _readEpoch++;
            _displayReads.Clear();
            _displayRetryAt.Clear();
            SaveStore.DrainPendingWrites();
            _slotCache.Clear();
            _loadErrors.Clear();
            _existsCache.Clear();
            _pendingRevisions.Clear();
            SlotReads = ExistsChecks = 0;
        }

        public static bool SlotFileExists(int slot)
        {
            bool exists;
            if (_existsCache.TryGetValue(slot, out exists))
                return exists;
            ExistsChecks++;
            // The slot counts as present if either the body or its .bak backup exists.
            exists = File.Exists(SaveStore.SlotPath(slot)) || File.Exists(SaveStore.SlotPath(slot) + ".bak");
            _existsCache[slot] = exists;
            return exists;
        }

        public static AdvSaveData ReadSlot(int slot)
        {
            SaveStore.DrainPendingWrites();
            // Returns a copy so callers cannot change the cached data.
            return ReadRaw(slot)?.dialogue?.Copy();
        }

        internal static AdvSaveData ReadForDisplay(int slot)
        {
            return ReadGameForDisplay(slot)?.dialogue;
        }

        /// <summary>
        /// Returns the cached object itself, not a copy. It is null when the slot is empty or
        /// validation reports an error.
        /// </summary>
        internal static GameSaveData ReadGameForDisplay(int slot)
        {
            var data = ReadRaw(slot);
            if (data == null || LoadError(slot) != null)
                return null;
            return data;
        }

        /// <summary>
        /// A slot with no data returns null and caches nothing; otherwise the validation result is
        /// cached, even when it is null.
        /// </summary>
        internal static string LoadError(int slot)
        {
            string error;
            if (_loadErrors.TryGetValue(slot, out error))
                return error;
            var data = ReadRaw(slot);
            if (data == null)
                return null;
            error = SaveStore.ValidateForLoad(data);
            _loadErrors[slot] = error;
            return error;
        }

        /// <summary>
        /// Reads the slot synchronously. Existence is always cached, but parsed data is cached only
        /// when the read did not fail, so a failed slot is read again on the next call.
        /// </summary>
        static GameSaveData ReadRaw(int slot)
        {
            GameSaveData cached;
            if (_slotCache.TryGetValue(slot, out cached))
                return cached;
            bool exists, failed;
            var data = AtomicSaveFile.ReadParsed<GameSaveData>(SaveStore.SlotPath(slot), GameSaveData.Parse,
                out exists, out failed, () => SlotReads++, false);
            _existsCache[slot] = exists;
            if (!failed)
                _slotCache[slot] = data;
            return data;
        }

        internal static AdvSaveData CopySlot(AdvSaveData src)
        {
            return src?.Copy();
        }

        public static bool TryGetLatest(out int slot, out AdvSaveData data)
        {
            slot = -1;
            data = null;
            SaveStore.DrainPendingWrites();
            GameSaveData latest = null;
            for (var i = 0; i < SaveStore.SlotCount; i++)
            {
                var candidate = ReadGameForDisplay(i);
                // The first candidate wins against the initial null, because Compare returns 1
                // when b is null. Ties keep the lower slot, because a strictly greater result is
                // required.
                if (candidate?.dialogue != null && SaveChronology.Compare(candidate, latest) > 0)
                {
                    slot = i;
                    latest = candidate;
                    data = candidate.dialogue;
                }
            }
            data = data?.Copy();
            return data != null;
        }

        public static void WriteSlotAsync(int slot, AdvSaveData data)
        {
            WriteSlotAsync(slot, data, null, null);
        }

        internal static void WriteSlotAsync(int slot, AdvSaveData data, byte[] thumbPng, Action<string> onDone)
        {
            // Passes only the error string, which is null when the write fully succeeded.
            WriteSlotWithResultAsync(slot, data, thumbPng, result => onDone?.Invoke(result.Error));
        }

        internal static void WriteSlotWithResultAsync(int slot, AdvSaveData data, byte[] thumbPng, Action<SlotWriteResult> onDone)
        {
            WriteGameSlotWithResultAsync(slot, GameSaveData.FromDialogue(data), thumbPng, onDone);
        }

        internal static void WriteGameSlotWithResultAsync(int slot, GameSaveData data, byte[] thumbPng, Action<SlotWriteResult> onDone)
        {
            if (!ValidWrite(slot, data))
            {
                onDone?.Invoke(InvalidWrite(thumbPng));
                return;
            }
            ReadGameForDisplay(slot);
            // The data is copied and stamped here, at queue time, so later changes by the caller
            // are not saved and the pending revision is known at once.
            var write = new SlotWrite(slot, data, thumbPng);
            _pendingRevisions[slot] = write.Snapshot.savedUtcTicks;
            // When the queued write completes, the caches are updated through AcceptWrite before
            // onDone runs.
            SaveStore.EnqueueWrite(write.Execute, _ =>
            {
                AcceptWrite(slot, write);
                onDone?.Invoke(write.Result);
            });
        }

        internal static GameSaveData ReadGameSlot(int slot)
        {
            SaveStore.DrainPendingWrites();
            return ReadRaw(slot)?.Copy();
        }

        internal static bool WriteGameSlot(int slot, GameSaveData data, byte[] png = null)
        {
            return WriteGameSlotWithResult(slot, data, png).SlotWritten;
        }

        internal static SlotWriteResult WriteGameSlotWithResult(int slot, GameSaveData data, byte[] png)
        {
            // Queued writes are drained before this synchronous write runs.
            SaveStore.DrainPendingWrites();
            SaveStore.LastError = null;
            if (!ValidWrite(slot, data))
            {
                var invalid = InvalidWrite(png);
                SaveStore.LastError = invalid.Error;
                return invalid;
            }
            var write = new SlotWrite(slot, data, png);
            write.Execute();
            AcceptWrite(slot, write);
            // The log separates a thumbnail failure after the slot was written from a failed slot
            // write; LastError is set to SaveStore.SaveError in both cases.
            if (write.Result.Error != null)
            {
                SaveStore.LastError = SaveStore.SaveError;
                Debug.LogWarning(write.Result.SlotWritten
                    ? string.Format("[Save] サムネイル書込に失敗: slot={0} {1}", slot, write.Result.Error)
                    : "[Save] 書込失敗: " + write.Path + " " + write.Result.Error);
            }
            return write.Result;
        }

        /// <summary>
        /// The same edition, time, ticks and play seconds are copied into the dialogue, so both
        /// records agree.
        /// </summary>
        static void Stamp(GameSaveData data)
        {
            StampEdition(data);
            // The fixed-width, zero-padded format makes SaveChronology's ordinal fallback sort by
            // time, to the minute.
            data.savedAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
            data.savedUtcTicks = SaveChronology.Stamp();
            data.playSeconds = (long)SaveStore.TotalPlaySeconds;
            if (data.dialogue != null)
            {
                data.dialogue.savedAt = data.savedAt;
                data.dialogue.savedUtcTicks = data.savedUtcTicks;
                data.dialogue.playSeconds = data.playSeconds;
            }
        }

        static string Serialize(GameSaveData data)
        {
            return data.ToJson();
        }

        static void StampEdition(GameSaveData data)
        {
            // When no product is registered, the edition fields are left as they are.
            if (!AdvProduct.IsRegistered)
                return;
            data.productId = AdvProduct.Definition.Id;
            data.edition = AdvProduct.Definition.SaveEdition;
            if (data.dialogue != null)
            {
                data.dialogue.productId = data.productId;
                data.dialogue.edition = data.edition;
            }
        }

        static bool ImportSlotEmpty(int slot)
        {
            // An import slot counts as empty only if the body, the backup and the thumbnail are
            // all absent.
            return !File.Exists(SaveStore.SlotPath(slot))
                && !File.Exists(SaveStore.SlotPath(slot) + ".bak")
                && !File.Exists(SaveStore.ThumbPath(slot));
        }

        internal static bool HasFreeImportSlot()
        {
            SaveStore.DrainPendingWrites();
            // Only slots 1 to 15 are considered; slot 0 is never used for imports.
            for (var slot = 1; slot < 16; slot++)
            {
                if (ImportSlotEmpty(slot))
                    return true;
            }
            return false;
        }

        internal static int Import(GameSaveData data)
        {
            SaveStore.DrainPendingWrites();
            SaveStore.LastError = null;
            if (data == null)
            {
                SaveStore.LastError = "取り込むデータがありません。";
                return -1;
            }
            // Only the copy gets the current edition; its original save time is kept. Validation
            // runs on the copy before any file is touched.
            var copy = data.Copy();
            StampEdition(copy);
            var error = SaveStore.ValidateForLoad(copy);
            if (error != null)
            {
                SaveStore.LastError = error;
                return -1;
            }
            for (var slot = 1; slot < 16; slot++)
            {
                // Each slot is refreshed before it is checked, so stale caches cannot hide files.
                RefreshSlot(slot);
                if (!ImportSlotEmpty(slot))
                    continue;
                var path = SaveStore.SlotPath(slot);
                // Data goes to a uniquely named temp file that is then moved into place. File.Move
                // does not overwrite, so if a slot file appears in the meantime the move throws
                // and Import returns -1.
                var temp = path + ".import-" + Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(SaveStore.Dir);
                    File.WriteAllText(temp, Serialize(copy));
                    File.Move(temp, path);
                    SaveThumbnailRepository.Refresh(slot);
                    _slotCache[slot] = copy;
                    _existsCache[slot] = true;
                    _readEpoch++;
                    _loadErrors.Remove(slot);
                    return slot;
                }
                catch (Exception e)
                {
                    SaveStore.LastError = "取り込めませんでした: " + e.Message;
                    return -1;
                }
                finally
                {
                    // Removes the temp file after a failed write or move.
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
            }
            SaveStore.LastError = "手動セーブの空きがありません。空き枠を用意してからお試しください。";
            return -1;
        }

        sealed class DisplayRead
        {
            internal long Epoch;
            internal Task<ReadTexts> Task;
        }

        sealed class ReadTexts
        {
            internal string Body;
            internal string Backup;
            internal bool Exists;
            internal bool BodyFailed;
            internal int Reads;
        }

        sealed class SlotWrite
        {
            internal readonly GameSaveData Snapshot;
            internal readonly byte[] Png;
            internal readonly string Path;
            internal readonly string ThumbnailPath;
            internal readonly string Json;
            internal SlotWriteResult Result;

            internal SlotWrite(int slot, GameSaveData data, byte[] png)
            {
                // The snapshot, the thumbnail clone and the JSON are fixed at construction, so
                // Execute writes exactly what was captured.
                Snapshot = data.Copy();
                Stamp(Snapshot);
                // An empty PNG is treated the same as none.
                Png = png == null || png.Length == 0 ? null : (byte[])png.Clone();
                Path = SaveStore.SlotPath(slot);
                ThumbnailPath = SaveStore.ThumbPath(slot);
                Json = Serialize(Snapshot);
            }

            /// <summary>
            /// The thumbnail is written only after the slot file succeeds. An exception from either
            /// write becomes the error and leaves thumbnailWritten false. Result records whether a
            /// thumbnail was requested as well as what was written.
            /// </summary>
            internal string Execute()
            {
                var slotWritten = false;
                var thumbnailWritten = false;
                string error;
                try
                {
                    error = AtomicSaveFile.Write(Path, Json);
                    slotWritten = error == null;
                    if (slotWritten && Png != null)
                    {
                        SaveThumbnailRepository.WriteFile(ThumbnailPath, Png, Snapshot.savedUtcTicks);
                        thumbnailWritten = true;
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                Result = new SlotWriteResult(slotWritten, Png != null, thumbnailWritten, error);
                return error;
            }
        }
    }
}
