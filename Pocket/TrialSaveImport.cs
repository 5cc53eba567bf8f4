/*
 * Finds trial-edition save files that can be carried into the product edition and reports, for
 * each slot, whether it is unavailable, ready, matched to a product slot, or already recorded as
 * completed. Inspect walks trial slots 0 to 15 and reads each one through SaveStore. It converts
 * each save with Convert, looks up a completion key built from the slot and a SHA-256 of the trial
 * data, and searches product slots 1 to 15 for identical JSON. Hashes of matched product data are
 * kept in static state per save directory and cleared when SaveStore.SaveDirectory changes or at
 * subsystem registration. ImportWithResult, DeleteAll and RetryReadHistory each return a fixed
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pocket
{
    public static class TrialSaveImport
    {
        internal const string ThumbnailName = "trial-import-thumbnail";
        /// <summary>
        /// Hashes of converted product data that matched a product slot; they are valid only for
        /// the save directory held in _thumbnailDirectory.
        /// </summary>
        static readonly HashSet<string> ImportedData = new HashSet<string>();
        static string _thumbnailDirectory;

        /// <summary>
        /// Runs at Unity's SubsystemRegistration stage so the static hash set and directory do not
        /// carry over between play sessions when domain reload is skipped.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetThumbnailRecognition() { ImportedData.Clear(); _thumbnailDirectory = null; }
        /// <summary>
        /// Clears the remembered hashes whenever SaveStore.SaveDirectory differs from the directory
        /// they were collected under, so hashes from different save folders never mix; after a
        /// reset the field is null and the current directory is adopted.
        /// </summary>
        static void EnsureThumbnailDirectory()
        {
            if (_thumbnailDirectory == SaveStore.SaveDirectory) return;
            ImportedData.Clear();
            _thumbnailDirectory = SaveStore.SaveDirectory;
        }
        /// <summary>
        /// Stores the hash of the converted product data, not of the trial source, so it can match
        /// what a product slot holds.
        /// </summary>
        static void RememberImportedData(GameSaveData data) { EnsureThumbnailDirectory(); ImportedData.Add(DataHash(data)); }
        internal static UnityEngine.Sprite ThumbnailFallback(GameSaveData data) => IsImportedData(data) ? Art.Ui(ThumbnailName) : null;
        internal static bool IsImportedData(GameSaveData data) => false;
        /// <summary>
        /// Tries the completion key at every trial slot position from 0 to 15 with the same data
        /// hash, so identical data recorded under another trial slot also counts.
        /// </summary>
        static bool HasCompletedSource(GameSaveData source)
        {
            var hash = DataHash(source);
            for (var slot = 0; slot < 16; slot++)
                if (SaveStore.HasCompletedImport("pocket.trial/" + slot + "/" + hash)) return true;
            return false;
        }

        /// <summary>取り込みの状態</summary>
        public enum ImportState
        {
            /// <summary>体験版のデータがない、または開けない。</summary>
            Unavailable,
            /// <summary>取り込める。</summary>
            Ready,
            /// <summary>取り込み先にデータが入っていても、まだ読んだ履歴を記録していない。</summary>
            ReadHistoryPending,
            Completed
        }

        /// <summary>取り込み元の候補１つ</summary>
        public sealed class Entry
        {
            /// <summary>
            /// Null unless Convert succeeded; ImportKey builds it from the slot and the source
            /// hash.
            /// </summary>
            internal string Key;

            public bool HasData { get; internal set; }
            /// <summary>体験版から読んだ進行データ。</summary>
            public GameSaveData Source { get; internal set; }
            public string Error { get; internal set; }
            public bool Completed { get; internal set; }
            /// <summary>
            /// Unavailable wins when the source failed to read or convert; otherwise a recorded
            /// completion wins over a found destination. Example: the source converts, the key is
            /// not completed and Destination is 4, giving ReadHistoryPending; with Destination -1
            /// it gives Ready.
            /// </summary>
            public ImportState State =>
                Source == null || Error != null ? ImportState.Unavailable :
                Completed ? ImportState.Completed :
                Destination < 0 ? ImportState.Ready : ImportState.ReadHistoryPending;
            public bool Pending => State == ImportState.Ready || State == ImportState.ReadHistoryPending;
            /// <summary>
            /// Product slot 1 to 15 that holds identical converted data, or -1 when nothing matched
            /// or conversion failed.
            /// </summary>
            public int Destination { get; internal set; } = -1;
        }

        /// <summary>体験版のセーブフォルダ</summary>
        public static string DirectoryPath =>
            Path.Combine(AdvProduct.DataRoot, "trial", "save");

        /// <summary>スロット番号に対応するセーブファイル</summary>
        public static string SlotPath(string directory, int slot) =>
            Path.Combine(directory, slot == 0 ? "autosave.json" : "save_" + slot + ".json");
        /// <summary>
        /// Incremented once per Inspect call, including calls made through HasSaves and
        /// InspectAndRecover.
        /// </summary>
        internal static int InspectionCount { get; private set; }

        /// <summary>0 から順に自動、通常スロットの順で体験版のスロットを調べる。</summary>
        public static Entry[] Inspect(string directory)
        {
            // Called before ReadDestinations so product slots are read only after SaveStore drains
            // its pending writes.
            SaveStore.DrainPendingWrites();
            InspectionCount++;
            // Read once and shared by all 16 slot lookups below.
            var destinations = ReadDestinations();
            return Enumerable.Range(0, 16).Select(slot =>
            {
                // Slot 0 maps to autosave.json and slot 5 to save_5.json.
                var path = SlotPath(directory, slot);
                var source = SaveStore.ReadGameFile(path);
                var entry = new Entry
                {
                    Source = source,
                    HasData = source != null || File.Exists(path) || File.Exists(path + ".bak")
                };
                entry.Error = Convert(source, out var product);
                // When conversion fails, Key, Completed and Destination keep their defaults (null,
                // false, -1).
                if (entry.Error != null) return entry;
                entry.Key = ImportKey(slot, source);
                entry.Completed = SaveStore.HasCompletedImport(entry.Key);
                entry.Destination = FindDestination(product, destinations);
                // Only data already present in a product slot is remembered.
                if (entry.Destination >= 0) RememberImportedData(product);
                return entry;
            }).ToArray();
        }

        /// <summary>製品版のセーブフォルダに引き継げる体験版のセーブがあるかどうか</summary>
        public static bool HasSaves(string directory) { return Inspect(directory).Any(e => e.Pending); }

        public static Entry[] InspectAndRecover(string directory)
        {
            var entries = Inspect(directory);

            return entries;
        }

        /// <summary>
        /// Runs InspectAndRecover and discards the entries, so its lasting effects are those of
        /// Inspect, such as the count and the remembered hashes.
        /// </summary>
        public static void RecoverImported(string directory)
        {
            InspectAndRecover(directory);
        }

        /// <summary>
        /// Index i holds the JSON of product slot i + 1; the product autosave (slot 0) is never
        /// compared, and unreadable slots are null.
        /// </summary>
        static string[] ReadDestinations() =>
            Enumerable.Range(1, 15)
                .Select(i => SaveStore.ReadGameFile(SlotPath(SaveStore.SaveDirectory, i))?.ToJson()).ToArray();

        /// <summary>同じ進行内容の製品版スロット。</summary>
        static int FindDestination(GameSaveData product, string[] destinations)
        {
            // Matching is exact string equality of the JSON. Example: a match at index 2 returns
            // slot 3.
            var data = product.ToJson();
            var i = Array.IndexOf(destinations, data);
            if (i >= 0) return i + 1;
            return -1;
        }

        /// <summary>体験版のスロット位置＋中身。</summary>
        static string ImportKey(int slot, GameSaveData source)
        {
            // Example key: "pocket.trial/3/" followed by 64 hex digits; the same data in another
            // trial slot gets a different key.
            return "pocket.trial/" + slot + "/" + DataHash(source);
        }

        static string DataHash(GameSaveData data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data.ToJson()))).Replace("-", "");
        }

        /// <summary>
        /// 体験版の進行データを製品版用に変換する。体験版だけの終了台詞は製品版の続きに置き換える。
        /// 製品版で読めない場合は理由を返す。
        /// </summary>
        public static string Convert(GameSaveData source, out GameSaveData product)
        {
            product = null;
            // Any save not marked as this product's trial edition is rejected before validation.
            if (source == null || source.edition != "trial" || source.productId != "pocket")
                return "この作品の体験版セーブではありません。";
            var error = PocketEdition.ValidateSave(source, trial: true);
            if (error != null) return error;
            // All edits below apply to the copy, and product is set only after every check passes,
            // so any error leaves it null.
            var data = source.Copy();
            data.edition = "product";
            if (data.dialogue != null)
            {
                data.dialogue.edition = "product";
                data.dialogue.productId = "pocket";
                if (data.dialogue.lineId == "pocket-trial-end")
                {
                    // 体験版だけの終了台詞にいるデータを製品版の続きへ進める
                    if (!PocketEdition.CutLines.TryGetValue(data.dialogue.sceneId, out var next))
                        return "引き継ぐ分岐が見つかりません。";
                    // The replacement line comes from CutLines keyed by scene id, and its
                    // occurrence starts again at 0.
                    data.dialogue.lineId = next;
                    data.dialogue.occurrence = 0;
                }
                // Checked after the line replacement so the substituted line is validated against
                // its scene.
                error = SaveCompatibility.ValidateDialogue(SceneCatalog.ById(data.dialogue.sceneId), data.dialogue);
                if (error != null) return error;
            }
            // Whole-save validation runs even when dialogue is null.
            error = Flow.Definition().Validate(data);
            if (error != null) return error;
            product = data;
            return null;
        }

        /// <summary>
        /// destinationSlot is taken from the result even when an error message is returned.
        /// </summary>
        public static string Import(string directory, int sourceSlot, out int destinationSlot)
        {
            var result = ImportWithResult(directory, sourceSlot);
            destinationSlot = result.Destination;
            return TrialImportMessages.Error(result);
        }

        public static ImportResult ImportWithResult(string directory, int sourceSlot)
        {
            // Every call returns Destination -1 with a message, so Succeeded and
            // ReadHistoryPending are both false.
            return new ImportResult(-1, "セーブの引き継ぎは製品版で行ってください。");
        }

        public readonly struct ImportResult
        {
            public int Destination { get; }
            public string Error { get; }
            public bool Succeeded => Error == null && Destination >= 0;
            /// <summary>
            /// True when a destination exists but an error was still reported, matching the
            /// ReadHistoryPending state of Entry.
            /// </summary>
            public bool ReadHistoryPending => Error != null && Destination >= 0;
            internal ImportResult(int destination, string error) { Destination = destination; Error = error; }
        }

        /// <summary>体験版が残っているかどうか</summary>
        public static bool HasTrialData(string directory) =>
            SaveStore.HasPlayDataFiles(directory) || SettingsFiles(directory).Length > 0;

        public static string DeleteAll(string directory)
        {
            return "体験版データの削除は製品版で行ってください。";
        }

        static string[] SettingsFiles(string directory)
        {
            try
            {
                // Trailing separators are trimmed so GetDirectoryName returns the parent; for
                // .../trial/save/ that is .../trial, where settings files are looked for.
                var trialRoot = Path.GetDirectoryName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar));
                var productRoot = Path.GetDirectoryName(Path.GetFullPath(SaveStore.SaveDirectory).TrimEnd(Path.DirectorySeparatorChar));
                // Nothing is returned unless the parent is named trial, differs (ignoring case)
                // from the product save folder's parent, and exists; the pattern also matches
                // suffixed names such as settings.json.bak.
                return trialRoot == null || Path.GetFileName(trialRoot) != "trial" || string.Equals(trialRoot, productRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(trialRoot)
                    ? new string[0] : Directory.GetFiles(trialRoot, "settings.json*");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Unreadable or inaccessible folders count as having no settings files.
                return new string[0];
            }
        }

        public static string RetryReadHistory(string directory)
        {
            return "セーブの引き継ぎは製品版で行ってください。";
        }

        static string SaveReadHistory(IEnumerable<string> keys, IEnumerable<string> completed)
        {
            // Every key is marked read before completion is attempted, so a failed completion
            // leaves the marks in place; returns null on success or SaveStore.LastError.
            foreach (var key in keys) SaveStore.MarkRead(key);
            return SaveStore.TryCompleteImports(completed) ? null : SaveStore.LastError;
        }

        static string[] AllowedReadKeys(string directory)
        {
            var productReadable = new HashSet<string>();
            foreach (var scene in PocketContent.Current.Scenes)
            {
                // Read keys are built from the scene data produced by PocketEdition.MakeTrial,
                // skipping the trial-only end line.
                var productData = PocketEdition.MakeTrial(Scenario.LoadData(scene.id));
                var product = Scenario.Build(productData);
                foreach (var section in productData.sections)
                    foreach (var line in product.Section(section.id).lines)
                        if (line.id != "pocket-trial-end")
                            productReadable.Add(SaveStore.ReadKey(productData.id, line));
            }
            // Keeps only the read keys from the trial folder's system.json that appear in that
            // set.
            return SaveStore.ReadKeysFromFile(PathUtil.Join(directory, "system.json")).Where(productReadable.Contains).ToArray();
        }
    }
}
