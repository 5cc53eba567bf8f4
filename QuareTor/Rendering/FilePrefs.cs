/*
 * Keeps int and float settings in two in-memory dictionaries, loaded lazily from one JSON file on
 * the first call to any accessor. Set and delete calls only mark the cache dirty; Save, or
 * disposing the outermost Batch, writes the whole cache through AtomicFile. A key missing from the
 * cache is copied once from PlayerPrefs and marked for the next save. A file that cannot be read
 * blocks every save, while an unparsable one is renamed aside and replaced by defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QuareTor.Rendering
{
    /// <summary>
    /// ファイルを使った標準設定リポジトリ。
    /// <para>値は全キー1つの settings.json に保存します。ファイルを開くのはロード時の1回と保存時のみなので、毎フレームのfps計測でも負荷になりません。</para>
    /// <para>安全性: アトミック書込みに加えて、退避ファイルの保全・読込失敗時の保存抑止・初回移行を行います。どれも既存の設定をこわさないための配慮です。</para>
    /// </summary>
    public static class FilePrefs
    {
        /// <summary>settings.json の標準のファイル名。</summary>
        public const string FileName = "settings.json";

        /// <summary>
        /// 標準のデータ置き場。Unity の persistentDataPath を参照するプロパティなので、
        /// メインスレッド以外から最初に参照すると例外になる。
        /// </summary>
        public static string DataDirectory
        {
            get { return _dataDirectory ?? Application.persistentDataPath; }
        }

        // ConfigureDirectory で指定された設定の保存先。
        static string _dataDirectory;

        /// <summary>
        /// 指定された保存先を、このプロセスの既定保存先にする。
        /// 未保存分を書いてから読込済みのキャッシュを破棄する。
        /// UnityEngine API を呼ぶため、静的初期化から呼ばない。
        /// 相対パスは配布物の起動ディレクトリ依存になるため、ここでは受け付けない。
        /// </summary>
        public static bool ConfigureDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new ArgumentException("保存先の絶対パスを指定してください。", "directory");

            directory = Path.GetFullPath(directory);
            // The comparison is against the effective directory, so configuring the path that is
            // already active keeps the cache and returns false.
            if (directory == Path.GetFullPath(DataDirectory))
                return false;

            // This is refused because the cache reset below would drop values that a Batch is
            // still collecting.
            if (_batchDepth != 0)
                throw new InvalidOperationException("設定の保存処理中は保存場所を変更できません。");

            // Pending values are written to the old location first; if that fails, the exception
            // leaves both the directory and the cache unchanged.
            FlushBeforeDirectoryChange();
            _dataDirectory = directory;
            ResetCache();
            return true;
        }

        internal static void FlushBeforeDirectoryChange()
        {
            // There is nothing to flush when the file was never loaded or nothing has changed
            // since the last save.
            if (!_loaded || !_dirty) return;
            Save();
            // Save logs instead of throwing, so a dirty flag that is still set is the only sign
            // that it was skipped (after a failed load or inside a Batch) or that it failed.
            if (_dirty) throw new InvalidOperationException("設定を保存できないため、保存場所の変更を中止しました。");
        }

        /// <summary>
        /// This forces the next accessor to reload from the current FilePath. Unsaved values are
        /// dropped, and the batch depth and WriteCount are left as they are.
        /// </summary>
        static void ResetCache()
        {
            _loaded = false;
            _loadFailed = false;
            _dirty = false;
            QuarantinedPath = null;
            _ints.Clear();
            _floats.Clear();
        }

        /// <summary>テスト用: settings.json の絶対パスを直接指定する。null で標準パスに戻す。</summary>
        public static string PathOverride
        {
            get { return _pathOverride; }
            // The setter resets without saving, so values set before the switch are lost rather
            // than written to the new path.
            set { _pathOverride = value; ResetCache(); }
        }

        /// <summary>テスト用: データ置き場だけを差し替える。</summary>
        public static string BasePathOverride
        {
            get { return _basePathOverride; }
            // While PathOverride is set the base path has no effect on FilePath, so the cache is
            // kept.
            set { _basePathOverride = value; if (_pathOverride == null) ResetCache(); }
        }

        static string FilePath
        {
            // Precedence is PathOverride as a full file path, then BasePathOverride, then
            // DataDirectory, with each directory joined to settings.json.
            get { return _pathOverride ?? System.IO.Path.Combine(_basePathOverride ?? DataDirectory, FileName); }
        }

        /// <summary>保存した回数。「余計な保存が起きていないか」の確認に使う。</summary>
        internal static int WriteCount { get; private set; }

        /// <summary>
        /// 保存をひとつにまとめるブロック。スコープを抜けたときに未保存分を1回にまとめて書く。
        /// 画質プリセットのような「複数を一度に変え終えてから保存したい」場面用。
        /// </summary>
        public static System.IDisposable Batch()
        {
            return new SaveBatch();
        }

        private sealed class SaveBatch : System.IDisposable
        {
            private bool _disposed;

            public SaveBatch()
            {
                // The depth counts nested batches; Save returns early while it is above zero.
                _batchDepth++;
            }

            public void Dispose()
            {
                // Repeated Dispose calls are ignored so that one scope cannot decrement the depth
                // twice.
                if (_disposed) return;
                _disposed = true;
                // Only the outermost scope saves. For example, with two nested batches the inner
                // Dispose takes the depth from 2 to 1 and writes nothing, and the outer one takes
                // it to 0 and saves once.
                if (--_batchDepth == 0) Save();
            }
        }

        /// <summary>読込に失敗して退避した設定ファイルのパス。残っていれば利用者が復旧できるように報告する。</summary>
        public static string QuarantinedPath { get; private set; }

        public static int GetInt(string key, int defaultValue = 0)
        {
            LoadOnce();
            int value;
            // The lookup order is the cached value, then a one-time copy from PlayerPrefs, then
            // the default, which is not stored.
            if (_ints.TryGetValue(key, out value)) return value;
            if (TryMigrateInt(key, out value)) return value;
            return defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            LoadOnce();
            int current;
            // Ints and floats live in separate dictionaries, so one key can hold one value of each
            // type. Nothing is written here; a later Save persists the change.
            if (_ints.TryGetValue(key, out current) && current == value) return;   // 変化なしは保存しない
            _ints[key] = value;
            _dirty = true;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            LoadOnce();
            float value;
            if (_floats.TryGetValue(key, out value)) return value;
            if (TryMigrateFloat(key, out value)) return value;
            return defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            LoadOnce();
            float current;
            // float.Equals treats NaN as equal to NaN, so setting NaN a second time does not mark
            // the cache dirty.
            if (_floats.TryGetValue(key, out current) && current.Equals(value)) return;
            _floats[key] = value;
            _dirty = true;
        }

        public static bool HasKey(string key)
        {
            LoadOnce();
            // Only the cache is consulted, so a key held only in PlayerPrefs reports false until
            // GetInt or GetFloat migrates it.
            return _ints.ContainsKey(key) || _floats.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            LoadOnce();
            // The dirty flag is set only when a key was actually removed, so deleting an unknown
            // key causes no write.
            _dirty |= _ints.Remove(key);
            _dirty |= _floats.Remove(key);
            // The legacy entry goes too, so a later read does not migrate the deleted value back.
            PlayerPrefs.DeleteKey(key);
        }

        /// <summary>未保存分を書き込む。まとめ設定中(Batch中)はスコープを抜けた時にまとめて保存する。</summary>
        public static void Save()
        {
            LoadOnce();
            if (_loadFailed)
            {
                // 読込に失敗した状態で保存すると空の設定で残っていたデータを上書きして壊すので保存しない
                Debug.LogWarning("[FilePrefs] 読込に失敗した状態のため保存を見送り（既存設定の空上書きを防止）");
                return;
            }
            // Inside a Batch the dirty flag stays set, so the final Dispose writes everything at
            // once.
            if (!_dirty || _batchDepth > 0) return;

            var store = new Store();
            // JsonUtility cannot serialize a Dictionary, so each map is flattened into parallel
            // key and value lists in the same order.
            foreach (var kv in _ints) { store.intKeys.Add(kv.Key); store.intValues.Add(kv.Value); }
            foreach (var kv in _floats) { store.floatKeys.Add(kv.Key); store.floatValues.Add(kv.Value); }
            try
            {
                AtomicFile.WriteText(FilePath, JsonUtility.ToJson(store, true));
                _dirty = false;
                WriteCount++;
            }
            catch (Exception e)
            {
                // The dirty flag stays set after a failure, so the next Save retries with the full
                // cache.
                Debug.LogWarning("[FilePrefs] 設定の保存に失敗: " + e.Message);
            }
        }

        // --- 実装 ------------------------------------------------------------

        private static readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        private static string _pathOverride;
        private static string _basePathOverride;
        private static bool _loaded;
        private static bool _dirty;
        private static int _batchDepth;
        private static bool _loadFailed;

        private static void LoadOnce()
        {
            if (_loaded) return;
            // The cache is marked loaded before reading, so a failing or missing file is not
            // retried on every access; only ResetCache allows another load.
            _loaded = true;
            QuarantinedPath = null;

            string path = FilePath;
            string json;
            try
            {
                if (!File.Exists(path)) return;   // 初回起動は何もない
                json = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                _loadFailed = true;
                Debug.LogWarning("[FilePrefs] 設定の読込に失敗（既定値で継続・保存は抑止）: " + e.Message);
                return;
            }

            Store store = null;
            try { store = JsonUtility.FromJson<Store>(json); }
            catch (Exception) { store = null; /* 壊れているものとして扱う */ }

            // A list left null counts as a corrupt file, the same as a parse failure.
            if (store == null || store.intKeys == null || store.intValues == null
                || store.floatKeys == null || store.floatValues == null)
            {
                Quarantine(path);   // 壊れたファイルは上書きして消さずに退避する
                return;
            }
            // Pairs are read up to the length of the shorter list, so extra keys or values are
            // ignored, and a repeated key keeps its last value.
            for (int i = 0; i < store.intKeys.Count && i < store.intValues.Count; ++i) _ints[store.intKeys[i]] = store.intValues[i];
            for (int i = 0; i < store.floatKeys.Count && i < store.floatValues.Count; ++i) _floats[store.floatKeys[i]] = store.floatValues[i];
        }

        private static void Quarantine(string path)
        {
            // The timestamp is local time to the second. An older file with the same name is
            // deleted first so that the Move does not fail.
            string broken = path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                if (File.Exists(broken)) File.Delete(broken);
                File.Move(path, broken);   // 既存の設定を潰さず、読めないものとして残す
                // After a successful move the cache is empty but saving stays allowed, so the next
                // Save creates a fresh file.
                QuarantinedPath = broken;
                Debug.LogWarning("[FilePrefs] 設定ファイルが壊れていたので退避して既定値で続けます: " + broken);
            }
            catch (Exception e)
            {
                // If the broken file cannot be moved aside, saving is blocked so that it is never
                // overwritten.
                _loadFailed = true;
                Debug.LogWarning("[FilePrefs] 設定ファイルが壊れていて退避もできない（既定値で継続・保存は抑止）: " + e.Message);
            }
        }

        private static bool TryMigrateInt(string key, out int value)
        {
            value = 0;
            try
            {
                if (!PlayerPrefs.HasKey(key)) return false;
                value = PlayerPrefs.GetInt(key);
                // The PlayerPrefs entry is left in place; in this class only DeleteKey removes it.
                _ints[key] = value;
                _dirty = true;   // 次の Save で settings.json に書く
                return true;
            }
            catch { return false; }
        }

        private static bool TryMigrateFloat(string key, out float value)
        {
            value = 0f;
            try
            {
                if (!PlayerPrefs.HasKey(key)) return false;
                // This is the same migration as TryMigrateInt, applied to the float dictionary.
                // Any PlayerPrefs exception makes it report no value.
                value = PlayerPrefs.GetFloat(key);
                _floats[key] = value;
                _dirty = true;
                return true;
            }
            catch { return false; }
        }

        [Serializable]
        private class Store
        {
            /// <summary>
            /// The lists are parallel: index i of intKeys pairs with index i of intValues, and the
            /// float lists pair the same way.
            /// </summary>
            public List<string> intKeys = new List<string>();
            public List<int> intValues = new List<int>();
            public List<string> floatKeys = new List<string>();
            public List<float> floatValues = new List<float>();
        }
    }
}
