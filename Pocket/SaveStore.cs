/*
 * A static front door for saving: it checks slot numbers and paths, owns the shared LastError
 * message, and hands slot, thumbnail and read-record work to SaveSlotRepository,
 * SaveThumbnailRepository, SystemSaveRepository and SaveWriteQueue. Queued writes are drained
 * before any step that must see the files as they are on disk. These steps are deleting, changing
 * the directory, clearing caches and checking whether any save exists. A manual slot is deleted in
 * two calls. InspectManualSlotForDeletion hashes the slot's files into a snapshot.
 * DeleteManualSlot deletes only if a fresh hash still matches that snapshot. SaveThumbnailCache
 * keeps one decoded sprite per slot, and SaveThumbLease components on UI images count who still
 * shows each sprite, so a sprite leaving the cache is destroyed only once nothing displays it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuareTor.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    /// <summary>
    /// セーブを置く場所。オートと手動 15 件で 16 箇所あり、それぞれに場面の
    /// 状態とサムネイルがある。
    /// </summary>
    public static class SaveStore
    {
        /// <summary>
        /// Message stored in LastError for any write failure, whether it comes from the queue, a
        /// manual save or WriteAtomic; the underlying cause is only logged.
        /// </summary>
        internal const string SaveError = "保存できませんでした。空き容量や保存先のアクセス権を確認して、もう一度お試しください。";

        /// <summary>
        /// Slot 0 is the autosave, and manual slots are 1 to 15, so every range check below uses
        /// AutoSlot and SlotCount as bounds.
        /// </summary>
        public const int AutoSlot = 0;
        public const int ManualSlotCount = 15;
        public const int SlotCount = 16;

        /// <summary>
        /// Snapshot returned by InspectManualSlotForDeletion and passed back to DeleteManualSlot;
        /// Directory and Fingerprint can only be set inside the assembly, so outside callers can
        /// show Label and SavedAt but cannot fake the check.
        /// </summary>
        public sealed class ManualSlotDeletion
        {
            internal string Directory;
            internal string Fingerprint;

            public int Slot { get; internal set; }
            public string Label { get; internal set; }
            public string SavedAt { get; internal set; }
        }

        // テストは本物のセーブを触らないよう別の場所に向けている。
        internal static string DirOverride;
        /// <summary>
        /// Stays null until ConfigureDirectory sets it; DataDirectory then falls back to
        /// Application.persistentDataPath.
        /// </summary>
        static string _dataDirectory;
        internal const string DeleteError =
            "一部のセーブデータを削除できませんでした。ゲームを再起動してから、もう一度お試しください。";

        public static bool HasPendingWrites => SaveWriteQueue.HasPendingWrites;
        public static event Action<string> WriteFailed;

        /// <summary>
        /// Subscribes once for the whole type; the queue's own failure text is ignored and replaced
        /// by SaveError before listeners of WriteFailed are told.
        /// </summary>
        static SaveStore()
        {
            SaveWriteQueue.WriteFailed += _ =>
            {
                LastError = SaveError;
                WriteFailed?.Invoke(SaveError);
            };
        }

        internal static void EnqueueWrite(Func<string> work, Action<string> complete)
        {
            SaveWriteQueue.EnqueueWrite(work, complete, null);
        }

        // 旧方式を呼ぶアダプタ向けにも、同じキューへ積んで主状態・進行記録の
        // 両方が終わったときに通知する。
        internal static void SaveManualAsync(
            int slot, AdvSaveData data, byte[] png, Action<string> onDone)
        {
            // Converts the older dialogue save into GameSaveData so both entry points share one
            // write path.
            SaveGameManualAsync(slot, GameSaveData.FromDialogue(data), png, onDone);
        }

        public static void SaveGameManualAsync(
            int slot, GameSaveData data, byte[] png, Action<string> onDone)
        {
            // Collapses the detailed result to null on success; on failure it passes LastError,
            // which the operation callback has already set to SaveError.
            SaveGameManualWithResultAsync(slot, data, png, result => onDone?.Invoke(
                result.Succeeded ? null : LastError));
        }

        public static void SaveGameManualWithResultAsync(
            int slot, GameSaveData data, byte[] png, Action<ManualSaveResult> onDone)
        {
            LastError = null;
            // Only manual slots 1..15 with data are accepted, so slot 0 (the autosave) and slot 16
            // are both refused before anything is queued.
            if (slot <= AutoSlot || slot >= SlotCount || data == null)
            {
                LastError = "保存先を確認してください。";
                // The refusal still reports whether a non-empty thumbnail was supplied, with
                // thumbnailWritten false and systemSucceeded null because no system flush was
                // tried.
                onDone?.Invoke(new ManualSaveResult(
                    new SlotWriteResult(false, png != null && png.Length != 0,
                        thumbnailWritten: false, failureReason: LastError),
                    systemSucceeded: null));
                return;
            }

            // 同じキューの結果を待つだけで、メインスレッドは新しい入力へ使える。
            // WriteSlot はサムネイル失敗でも主データを残す契約。
            var operation = new ManualSaveOperation(result =>
            {
                LastError = result.Succeeded ? null : SaveError;
                onDone?.Invoke(result);
            });
            SaveSlotRepository.WriteGameSlotWithResultAsync(
                slot, data, png, operation.CompleteSlot);
            SystemSaveRepository.FlushSystemAsync(
                force: true, operation.CompleteSystem);
        }

        public static void PumpWrites() => SaveWriteQueue.PumpWrites();
        public static void DrainPendingWrites() => SaveWriteQueue.DrainPendingWrites();

        /// <summary>
        /// Seven paths per slot, in a fixed order that both Fingerprint and deletion rely on; for
        /// slot 3 they are save_3.json with .bak and .tmp, then save_3.png with .stamp, .tmp and
        /// .stamp.tmp.
        /// </summary>
        static string[] ManualSlotFiles(int slot)
        {
            var path = SlotPath(slot);
            var thumb = ThumbPath(slot);
            return new[]
            {
                path, path + ".bak", path + ".tmp",
                thumb, thumb + ".stamp", thumb + ".tmp",
                thumb + ".stamp.tmp",
            };
        }

        /// <summary>
        /// Each path becomes a Base64 SHA-256 of its bytes, or "-" if missing, joined with "|" in
        /// list order; if only save_3.json exists, the result is its hash followed by six "-"
        /// entries, so any change, new file or vanished file alters the string.
        /// </summary>
        static string Fingerprint(string[] paths)
        {
            using var hash = System.Security.Cryptography.SHA256.Create();
            return string.Join("|", paths.Select(p =>
                File.Exists(p)
                    ? Convert.ToBase64String(hash.ComputeHash(File.ReadAllBytes(p)))
                    : "-"));
        }

        /// <summary>
        /// 確認画面で見た中身を消す前に、同じファイルのままか調べるための情報を作る。
        /// 読めないセーブでも失敗にせず、ファイルが一つもなければ null を返す。
        /// </summary>
        public static ManualSlotDeletion InspectManualSlotForDeletion(int slot, out string error)
        {
            error = null;
            // Same range as the manual save check: slots 1 to 15.
            if (slot < AutoSlot + 1 || slot >= SlotCount)
            {
                error = "手動セーブを選んでください。";
                return null;
            }

            try
            {
                RefreshSlot(slot);
                var files = ManualSlotFiles(slot);
                if (!files.Any(File.Exists))
                    return null;

                // An unreadable save gives null here, which leaves Label and SavedAt null but
                // still allows deletion.
                var data = ReadGameSlot(slot);
                return new ManualSlotDeletion
                {
                    Slot = slot,
                    Label = data?.label,
                    SavedAt = data?.savedAt,
                    Directory = Dir,
                    Fingerprint = Fingerprint(files),
                };
            }
            catch
            {
                // Any exception, including a file that cannot be read while hashing, is reported
                // as a retry message rather than thrown.
                error = "セーブデータを確認できませんでした。もう一度お試しください。";
                return null;
            }
        }

        public static string DeleteManualSlot(ManualSlotDeletion confirmed)
        {
            // A snapshot taken before the save directory changed is rejected, because its paths
            // and hash belong to another location.
            if (confirmed == null ||
                confirmed.Slot < AutoSlot + 1 || confirmed.Slot >= SlotCount ||
                confirmed.Directory != Dir)
            {
                return "削除するセーブをもう一度選んでください。";
            }

            // Queued writes are drained before hashing so that a save still pending for this slot
            // lands first and shows up as a mismatch, instead of rewriting files after they are
            // deleted.
            DrainPendingWrites();
            try
            {
                var files = ManualSlotFiles(confirmed.Slot);
                if (confirmed.Fingerprint != Fingerprint(files))
                    return "セーブデータが更新されました。内容を確認して、もう一度選んでください。";
                // Reversed, the temporary and thumbnail files go first and save_N.json goes last,
                // so a failure part-way leaves the main save in place; File.Delete does not throw
                // for a path that is already missing.
                foreach (var path in files.Reverse())
                    File.Delete(path);
                return null;
            }
            catch
            {
                return DeleteError;
            }
            finally
            {
                // Runs on every outcome after the drain, including a mismatch or a failed delete.
                RefreshSlot(confirmed.Slot);
            }
        }

        internal static string DataDirectory => _dataDirectory ?? Application.persistentDataPath;

        internal static void ConfigureDirectory(string directory)
        {
            // Only absolute paths are accepted; the path is normalised with GetFullPath so that
            // two spellings of the same folder compare equal and cause no reset.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new ArgumentException("保存先の絶対パスを指定してください。", nameof(directory));

            directory = Path.GetFullPath(directory);
            if (directory == Path.GetFullPath(DataDirectory))
                return;

            // The order matters: pending writes and the loaded read record are saved to the old
            // location first, and if that flush fails the exception leaves _dataDirectory
            // unchanged; the caches are cleared only after that.
            PrepareDirectoryChange();
            ResetCaches();
            SystemSaveRepository.Reset();
            LastError = null;
            _dataDirectory = directory;
        }

        internal static void PrepareDirectoryChange()
        {
            DrainPendingWrites();
            if (!SystemSaveRepository.FlushLoaded())
                throw new InvalidOperationException("進行記録を保存できないため、保存場所の変更を中止しました。");
        }

        /// <summary>
        /// A non-empty DirOverride is used as given; otherwise saves live in a "save" folder under
        /// DataDirectory.
        /// </summary>
        internal static string Dir =>
            string.IsNullOrEmpty(DirOverride) ? Path.Combine(DataDirectory, "save") : DirOverride;

        /// <summary>
        /// Slot 0 maps to autosave.json and slot 7 to save_7.json; ThumbPath swaps the extension,
        /// giving save_7.png.
        /// </summary>
        internal static string SlotPath(int slot) =>
            Path.Combine(Dir, slot == AutoSlot ? "autosave.json" : $"save_{slot}.json");

        // サムネイルは本体の隣にあり、本体と一緒に動く。名前は本体からそのまま導出する。
        internal static string ThumbPath(int slot) => Path.ChangeExtension(SlotPath(slot), ".png");

        internal static string SystemPath => Path.Combine(Dir, "system.json");

        public static string SlotName(int slot) =>
            slot == AutoSlot ? "オート" : $"セーブ {slot}";

        /// <summary>最後に起きた失敗。UI が「セーブできなかった」と見せるために。</summary>
        public static string LastError { get; internal set; }

        // ---- Public host-facing File I/O ----

        /// <summary>読み込み直後の検査。登録済みの製品があればその検査を使う。</summary>
        public static string ValidateForLoad(GameSaveData data)
        {
            // A null result means the data is accepted; any string is the message to show.
            if (data == null) return "セーブデータを読み込めませんでした。";
            // 製品が未登録の間は検査しない。
            return AdvProduct.IsRegistered
                ? AdvProduct.Current.ValidateSave(data)
                : null;
        }
        public static string SlotLoadError(int slot) => SaveSlotRepository.LoadError(slot);

        // ---- 保存されたセーブの読み取り公開 API ----

        /// <summary>パス指定の読み込み。</summary>
        public static GameSaveData ReadGameFile(string path) =>
            AtomicSaveFile.ReadParsed(path, GameSaveData.Parse, out _, out _);

        /// <summary>save ディレクトリのパス（UI のバックアップ表記など）。</summary>
        public static string SaveDirectory => Dir;

        /// <summary>引き継ぎパッケージから来た進行状態を、空いているスロットに保存し、その番号を返す。</summary>
        public static int ImportGameSlot(GameSaveData data) => SaveSlotRepository.Import(data);

        public static bool HasFreeImportSlot() => SaveSlotRepository.HasFreeImportSlot();

        /// <summary>セーブファイルだけから、進行記録の行を読む。</summary>
        public static IEnumerable<string> ReadKeysFromFile(string path) =>
            SystemSaveRepository.ReadKeysFromFile(path);

        /// <summary>スロットへ書く。スクリーンも一緒に渡す。サムネイル失敗でもデータは残す。</summary>
        public static bool WriteSlot(int slot, AdvSaveData data, byte[] thumbPng = null) =>
            SaveSlotRepository.WriteSlot(slot, data, thumbPng);

        public static bool WriteGameSlot(int slot, GameSaveData data, byte[] thumbPng = null) =>
            SaveSlotRepository.WriteGameSlot(slot, data, thumbPng);

        /// <summary>
        /// Queues the write with no thumbnail and no completion callback, so the caller gets no
        /// result.
        /// </summary>
        public static void WriteGameSlotAsync(int slot, GameSaveData data) =>
            SaveSlotRepository.WriteGameSlotWithResultAsync(slot, data, null, null);

        public static SlotWriteResult WriteGameSlotWithResult(
            int slot, GameSaveData data, byte[] png = null) =>
            SaveSlotRepository.WriteGameSlotWithResult(slot, data, png);

        public static void WriteGameSlotWithResultAsync(
            int slot, GameSaveData data, byte[] png, Action<SlotWriteResult> onDone) =>
            SaveSlotRepository.WriteGameSlotWithResultAsync(slot, data, png, onDone);

        public static GameSaveData ReadGameSlot(int slot) => SaveSlotRepository.ReadGameSlot(slot);

        /// <summary>スロットへ、主データだけを積む。サムネイルの合成を待たない。</summary>
        public static void WriteSlotAsync(int slot, AdvSaveData data) =>
            SaveSlotRepository.WriteSlotAsync(slot, data);

        public static void RefreshSlot(int slot) => SaveSlotRepository.RefreshSlot(slot);

        public static bool SlotFileExists(int slot) => SaveSlotRepository.SlotFileExists(slot);

        public static AdvSaveData ReadSlot(int slot) => SaveSlotRepository.ReadSlot(slot);

        internal static AdvSaveData CopySlot(AdvSaveData source) =>
            SaveSlotRepository.CopySlot(source);

        public static bool TryGetLatest(out int slot, out AdvSaveData data) =>
            SaveSlotRepository.TryGetLatest(out slot, out data);

        internal static int SlotReads => SaveSlotRepository.SlotReads;
        internal static int ExistsChecks => SaveSlotRepository.ExistsChecks;
        /// <summary>
        /// Queued writes are finished before the slot and thumbnail caches are cleared.
        /// </summary>
        internal static void ResetCaches()
        {
            DrainPendingWrites();
            SaveSlotRepository.ResetCaches();
            SaveThumbnailRepository.ResetCaches();
        }

        internal static void ResetSystemForTests() => SystemSaveRepository.Reset();

        // ---- サムネイル ----
        public static void WriteThumb(int slot, byte[] png) => SaveThumbnailRepository.WriteThumb(slot, png);
        public static void WriteThumbAsync(int slot, byte[] png) => SaveThumbnailRepository.WriteThumbAsync(slot, png);

        /// <summary>一度見たスプライトは持ち続ける。</summary>
        public static Sprite ReadThumbSprite(int slot) => SaveThumbnailRepository.ReadThumbSprite(slot);

        public static void BindThumb(Image image, int slot) => SaveThumbnailRepository.BindThumb(image, slot);
        internal static void RetainThumb(Sprite sprite) => SaveThumbnailRepository.RetainThumb(sprite);
        internal static void ReleaseThumb(Sprite sprite) => SaveThumbnailRepository.ReleaseThumb(sprite);

        public static byte[] EncodeThumb(Texture screen) => SaveThumbnailEncoder.EncodeThumb(screen);
        public static System.Collections.IEnumerator EncodeThumbAsync(Texture screen, Action<byte[]> onDone) =>
            SaveThumbnailEncoder.EncodeThumbAsync(screen, onDone);

        internal static Texture2D ThumbPixels => SaveThumbnailEncoder.ThumbPixels;
        internal static int ThumbReads => SaveThumbnailRepository.ThumbReads;
        internal static int ThumbWrites => SaveThumbnailRepository.ThumbWrites;
        internal static int ThumbDecodes => SaveThumbnailRepository.ThumbDecodes;
        internal static int ThumbAsyncReadbacks => SaveThumbnailEncoder.ThumbAsyncReadbacks;
        internal static int ThumbSyncReadbacks => SaveThumbnailEncoder.ThumbSyncReadbacks;
        internal static void ResetThumbCounters() => SaveThumbnailEncoder.ResetThumbCounters();

        // ---- 既読 ----

        public static bool IsRead(string key) => SystemSaveRepository.IsRead(key);
        public static bool HasCompletedImport(string key) =>
            SystemSaveRepository.HasCompletedImport(key);
        public static bool TryCompleteImports(IEnumerable<string> keys) =>
            SystemSaveRepository.TryCompleteImports(keys);
        public static void MarkRead(string key) => SystemSaveRepository.MarkRead(key);

        public static double TotalPlaySeconds => SystemSaveRepository.TotalPlaySeconds;
        public static void AddPlayTime(float dt) => SystemSaveRepository.AddPlayTime(dt);

        public static void FlushSystem(bool force = false) => SystemSaveRepository.FlushSystem(force);

        /// <summary>
        /// Same call as FlushSystem, but it returns whether the flush succeeded instead of
        /// discarding it.
        /// </summary>
        public static bool TryFlushSystem(bool force = false) => SystemSaveRepository.FlushSystem(force);

        public static void FlushSystemAsync(bool force = false) =>
            SystemSaveRepository.FlushSystemAsync(force, null);

        internal static float PlayFlushIntervalSec
        {
            get => SystemSaveRepository.PlayFlushIntervalSec;
            set => SystemSaveRepository.PlayFlushIntervalSec = value;
        }

        internal static int SystemFlushes => SystemSaveRepository.SystemFlushes;
        internal static int SystemFlushSkips => SystemSaveRepository.SystemFlushSkips;
        internal static void ResetFlushStats() => SystemSaveRepository.ResetFlushStats();

        /// <summary>
        /// Seconds are truncated to whole minutes, then split into hours (unpadded) and two-digit
        /// minutes; 3725 seconds gives m = 62 and prints "1:02".
        /// </summary>
        public static string FormatPlayTime(double seconds)
        {
            int m = (int)(seconds / 60);
            return $"{m / 60}:{m % 60:00}";
        }

        /// <summary>既読判定に使うキー。</summary>
        public static string ReadKey(string sceneId, DialogueLine line)
        {
            // The speaker's numeric value and the line text are hashed together, so two lines with
            // the same speaker and text in one scene share one key; the key is the scene id, a
            // slash and eight lowercase hex digits.
            uint h = Fnv(((int)line.speaker).ToString() + "|" + line.text);
            return $"{sceneId}/{h:x8}";
        }

        /// <summary>
        /// タイトル画面で、セーブがあるかを知るために呼ぶ。同期で、サムネイルは読まない。
        /// </summary>
        public static bool AnySaveExists()
        {
            // Draining first lets a save that was only queued count as existing; the loop stops at
            // the first slot, from 0 to 15, that yields displayable data.
            DrainPendingWrites();
            for (int s = 0; s < SlotCount; s++)
                if (SaveSlotRepository.ReadGameForDisplay(s) != null) return true;
            return false;
        }

        /// <summary>進行状態の全削除。セーブ、既読、進行記録をまとめて消す。</summary>
        public static string DeleteAllPlayData()
        {
            DrainPendingWrites();
            // The three caches are reset even if some files could not be deleted, and the method
            // returns null only when every matching file was removed.
            bool removed = DeletePlayDataFiles(Dir);
            SaveSlotRepository.ResetCaches();
            SaveThumbnailRepository.ResetCaches();
            SystemSaveRepository.Reset();
            LastError = removed ? null : DeleteError;
            return LastError;
        }

        /// <summary>
        /// save 内のセーブ対象ファイルを個別に削除する。ディレクトリごと消すと、
        /// セーブ以外のファイルまで巻き込む。
        /// </summary>
        public static bool DeletePlayDataFiles(string directory)
        {
            // Nothing to delete counts as success: an empty path or a missing folder returns true.
            if (string.IsNullOrEmpty(directory)) return true;
            bool complete = true;
            try
            {
                if (!Directory.Exists(directory)) return true;
                // Only top-level files matched by IsPlayDataFile are touched; a failed file is
                // logged and the loop goes on, so one locked file does not keep the others.
                foreach (var path in Directory.GetFiles(directory))
                {
                    if (!IsPlayDataFile(Path.GetFileName(path))) continue;
                    try { File.Delete(path); }
                    // ファイルロックやアクセス権による失敗だけを握り、残存を成功扱いしない。
                    catch (Exception e) when
                        (e is IOException || e is UnauthorizedAccessException)
                    {
                        complete = false;
                        Debug.LogWarning($"[Save] 削除失敗: {path} {e.Message}");
                    }
                }
            }
            // 列挙自体の同種の失敗も、残存扱いにする。
            catch (Exception e) when
                (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[Save] 保存先を読めません: {directory} {e.Message}");
                return false;
            }
            return complete;
        }

        public static bool HasPlayDataFiles(string directory)
        {
            try
            {
                // A missing folder, or an I/O or permission error while listing it, is reported as
                // no play data.
                return Directory.Exists(directory) &&
                    Directory.EnumerateFiles(directory).Any(
                        p => IsPlayDataFile(Path.GetFileName(p)));
            }
            catch (Exception e) when
                (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        internal static bool IsPlayDataFile(string name)
        {
            // Matching is by prefix, so companions such as autosave.png, system.json.tmp and
            // save_3.json.bak are included; "save_" must be followed by a digit, so save_x.json is
            // left alone.
            return name.StartsWith("autosave.", StringComparison.Ordinal) ||
                   name.StartsWith("quicksave.", StringComparison.Ordinal) ||
                   name.StartsWith("system.json", StringComparison.Ordinal) ||
                   (name.StartsWith("save_", StringComparison.Ordinal) &&
                    name.Length > 5 && char.IsDigit(name[5]));   // save_1.json … save_15.json
        }

        static uint Fnv(string s)
        {
            unchecked
            {
                // 32-bit FNV-1a over UTF-16 chars: each char is XORed in, then multiplied by the
                // FNV prime, and unchecked lets the product wrap.
                uint h = 2166136261;
                foreach (char c in s) { h ^= c; h *= 16777619; }
                return h;
            }
        }

        // ---- 原子的な書き込み ----
        //
        // 書き込み中にプロセスが落とされても、壊れたファイルを残さない。
        internal static bool WriteAtomic(string path, string json)
        {
            // AtomicSaveFile.Write returns null on success or an error text; on failure the text
            // is only logged and LastError gets the generic SaveError.
            string error = AtomicSaveFile.Write(path, json);
            if (error == null) return true;
            LastError = SaveError;
            Debug.LogWarning($"[Save] 書込失敗: {path} {error}");
            return false;
        }
    }

    /// <summary>
    /// サムネイルのセルへ貼り付けた証明札。参照を差し替えたときと、
    /// 自身の消滅時に、保持していたサムネイルを解放する。
    /// </summary>
    [ExecuteAlways]
    internal sealed class SaveThumbLease : MonoBehaviour
    {
        /// <summary>
        /// Each Image has at most one lease, and it holds one retain on the sprite it shows;
        /// because the component runs in edit mode too, OnDestroy also releases when the object is
        /// removed outside play.
        /// </summary>
        private SaveThumbnailCache _owner;
        private Sprite _sprite;

        internal void Bind(SaveThumbnailCache owner, Sprite sprite)
        {
            // Binding the same owner and sprite again returns early, so a repeat bind does not add
            // a second retain.
            if (ReferenceEquals(_owner, owner) && ReferenceEquals(_sprite, sprite))
                return;
            // The old sprite is released before the new one is retained; binding null just drops
            // the old hold.
            _owner?.ReleaseThumb(_sprite);
            _owner = owner;
            _sprite = sprite;
            if (sprite != null) _owner.RetainThumb(sprite);
        }

        void OnDestroy() => _owner?.ReleaseThumb(_sprite);
    }

    /// <summary>表示済みサムネイルの所有・再利用・退避を 1 か所で管理する。</summary>
    internal sealed class SaveThumbnailCache
    {
        /// <summary>
        /// Called only for slots that have no PNG bytes recorded in _writtenThumbs.
        /// </summary>
        readonly Func<int, byte[]> _readPng;
        internal int ThumbDecodes { get; private set; }
        /// <summary>
        /// Last known PNG bytes per slot; ReadThumbSprite prefers these to reading the file.
        /// </summary>
        readonly Dictionary<int, byte[]> _writtenThumbs = new Dictionary<int, byte[]>();
        readonly Dictionary<int, Sprite> _thumbCache = new Dictionary<int, Sprite>();
        /// <summary>
        /// Number of leases currently showing each sprite; a sprite with no entry is not on screen.
        /// </summary>
        readonly Dictionary<Sprite, int> _thumbUsers = new Dictionary<Sprite, int>();
        /// <summary>
        /// Sprites taken out of _thumbCache while still on screen; the last ReleaseThumb destroys
        /// them.
        /// </summary>
        readonly HashSet<Sprite> _retiredThumbs = new HashSet<Sprite>();

        internal SaveThumbnailCache(Func<int, byte[]> readPng) =>
            _readPng = readPng ?? throw new ArgumentNullException(nameof(readPng));

        internal bool TryGet(int slot, out Sprite sprite) =>
            _thumbCache.TryGetValue(slot, out sprite);

        internal bool HasBytes(int slot) => _writtenThumbs.ContainsKey(slot);

        /// <summary>
        /// Records bytes read from disk without dropping the current sprite.
        /// </summary>
        internal void AcceptRead(int slot, byte[] png) => _writtenThumbs[slot] = png;

        /// <summary>
        /// True only when bytes were recorded for the slot and match png in length and in every
        /// byte; a null png or no record gives false.
        /// </summary>
        internal bool HasWritten(int slot, byte[] png)
        {
            if (png == null ||
                !_writtenThumbs.TryGetValue(slot, out var recorded) ||
                recorded.Length != png.Length)
            {
                return false;
            }

            for (int i = 0; i < png.Length; i++)
                if (recorded[i] != png[i]) return false;
            return true;
        }

        /// <summary>
        /// The array itself is kept, not a copy, and the cached sprite is retired so the next read
        /// decodes the new bytes.
        /// </summary>
        internal void AcceptWritten(int slot, byte[] ownedPng)
        {
            _writtenThumbs[slot] = ownedPng;
            RetireThumb(slot);
        }

        internal Sprite ReadThumbSprite(int slot)
        {
            // A failed decode is cached as null as well, so the slot stays blank until Refresh,
            // AcceptWritten or Clear removes the entry.
            if (_thumbCache.TryGetValue(slot, out var cached))
                return cached;
            var png = _writtenThumbs.TryGetValue(slot, out var written)
                ? written
                : _readPng(slot);
            return _thumbCache[slot] = SpriteFromPng(png);
        }

        internal void BindThumb(Image image, int slot)
        {
            var sprite = ReadThumbSprite(slot);
            // With no sprite the image is left as it was, including its current sprite and colour.
            if (sprite == null) return;
            BindSprite(image, sprite);
            // White so the thumbnail is drawn without a tint.
            image.color = Color.white;
        }

        internal void BindSprite(Image image, Sprite sprite)
        {
            // UI の消滅通知に頼らず、セルのイメージ自身へ貼り付けた証明札でこの
            // インスタンスとの依存を外す。
            var lease = image.GetComponent<SaveThumbLease>();
            // An existing lease is reused, so rebinding a cell replaces its held sprite instead of
            // adding another holder.
            if (lease == null) lease = image.gameObject.AddComponent<SaveThumbLease>();
            lease.Bind(this, sprite);
            image.sprite = sprite;
        }

        internal void Refresh(int slot)
        {
            // 古い PNG のキャッシュだけを解放する。主データのキャッシュはここでは触らない。
            RetireThumb(slot);
            // With the bytes forgotten too, the next read goes back to _readPng.
            _writtenThumbs.Remove(slot);
        }

        internal void Clear()
        {
            // Sprites still shown become retired rather than destroyed; _thumbUsers and
            // _retiredThumbs are kept so live leases can still release them later.
            foreach (var sprite in _thumbCache.Values) ReleaseThumbCache(sprite);
            _thumbCache.Clear();
            _writtenThumbs.Clear();
            ThumbDecodes = 0;
        }

        void RetireThumb(int slot)
        {
            if (!_thumbCache.TryGetValue(slot, out var sprite))
                return;
            _thumbCache.Remove(slot);
            ReleaseThumbCache(sprite);
        }

        void ReleaseThumbCache(Sprite sprite)
        {
            if (sprite == null) return;
            // A sprite still in use is only marked retired; one nobody holds is destroyed at once.
            if (_thumbUsers.ContainsKey(sprite))
            {
                _retiredThumbs.Add(sprite);
                return;
            }

            DestroyThumb(sprite);
        }

        internal void RetainThumb(Sprite sprite)
        {
            _thumbUsers[sprite] =
                _thumbUsers.TryGetValue(sprite, out var count) ? count + 1 : 1;
        }

        internal void ReleaseThumb(Sprite sprite)
        {
            // A sprite that was never retained is ignored; after the last release it is destroyed
            // only if it had been retired, so a sprite still in the cache stays alive.
            if (ReferenceEquals(sprite, null) || !_thumbUsers.TryGetValue(sprite, out var count))
                return;
            if (count > 1)
            {
                _thumbUsers[sprite] = count - 1;
                return;
            }

            _thumbUsers.Remove(sprite);
            if (_retiredThumbs.Remove(sprite))
                DestroyThumb(sprite);
        }

        static void DestroyThumb(Sprite sprite)
        {
            if (sprite == null) return;
            // Both the texture and the sprite were created in SpriteFromPng, so both are destroyed
            // here.
            QuareTor.UI.ImageCacheBudget.DestroyGenerated(sprite.texture);
            QuareTor.UI.ImageCacheBudget.DestroyGenerated(sprite);
        }

        Sprite SpriteFromPng(byte[] png)
        {
            // Empty input returns null without counting; ThumbDecodes counts every attempt,
            // including ones that fail.
            if (png == null || png.Length == 0) return null;
            ThumbDecodes++;
            // The 2×2 size is replaced by LoadImage; passing true also drops the CPU copy of the
            // pixels after upload.
            var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
            bool ownershipTransferred = false;
            try
            {
                if (!t.LoadImage(png, true)) return null;
                // PPU は他の絵と揃えて置く。
                var sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f,
                    0, SpriteMeshType.FullRect);
                ownershipTransferred = sprite != null;
                return sprite;
            }
            catch { return null; }
            finally
            {
                // LoadImage は破損 PNG でも false で戻ることがある。原因がすべて
                // 例外とは限らないので、経路の途中で失敗したテクスチャも取りこぼさない。
                if (!ownershipTransferred)
                    QuareTor.UI.ImageCacheBudget.DestroyGenerated(t);
            }
        }
    }
}
