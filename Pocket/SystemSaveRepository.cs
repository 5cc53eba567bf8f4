/*
 * Keeps one cached copy of the system save (read keys, completed imports, play seconds), which
 * EnsureSystem loads on first use; a missing or invalid file yields an empty version-1 record.
 * MarkRead and AddPlayTime change only memory and set dirty flags, while FlushSystem,
 * FlushSystemAsync and TryCompleteImports write the whole record. Read-key changes are written on
 * any flush. Play time alone waits until _nextPlayFlush, at least 1 s and by default 30 s after
 * the last write, unless the flush is forced. SystemFlushes and SystemFlushSkips count writes and
 * throttled skips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuareTor.Data;

namespace Pocket {
/// <summary>Cross-world persistence for the whole app: the set of read keys,
/// completed imports and total time played. The system file is read once and
/// cached; play-time writes are coalesced.</summary>
internal static class SystemSaveRepository {
	[Serializable] sealed class SystemData { public int version; public List<string> readKeys; public List<string> completedImports; public double playSeconds; }
	static SystemData _sys;
	static HashSet<string> _read;
	/// <summary>
	/// NegativeInfinity means no play-time deadline is set yet; AddPlayTime starts the first one.
	/// </summary>
	static float _nextPlayFlush = float.NegativeInfinity;
	static double _playSeconds;
	static bool _readDirty, _playDirty;
	internal static int SystemFlushes { get; private set; }
	internal static int SystemFlushSkips { get; private set; }
	internal static float PlayFlushIntervalSec = 30f;

	internal static void ResetFlushStats() {
		SystemFlushes = SystemFlushSkips = 0;
		_nextPlayFlush = float.NegativeInfinity;
		PlayFlushIntervalSec = 30f;
	}

	static void EnsureSystem() {
		if (_sys != null) return;
		_sys = AtomicSaveFile.ReadValidated<SystemData>(SaveStore.SystemPath,
			d => d.version == 1 && d.readKeys != null && d.playSeconds >= 0 && !double.IsNaN(d.playSeconds) && !double.IsInfinity(d.playSeconds), out _)
			?? new SystemData { version = 1, readKeys = new List<string>() };
		// _read is the working set; _sys.readKeys is refreshed from it only when a write happens.
		_read = new HashSet<string>(_sys.readKeys ?? new List<string>());
		_playSeconds = _sys.playSeconds;
	}

	public static bool IsRead(string key) { EnsureSystem(); return _read.Contains(key); }
	public static bool HasCompletedImport(string key) { EnsureSystem(); return _sys.completedImports?.Contains(key) == true; }
	public static bool TryCompleteImports(IEnumerable<string> keys) {
		SaveStore.DrainPendingWrites(); EnsureSystem();
		var completed = new HashSet<string>(_sys.completedImports ?? new List<string>());
		foreach (string key in keys) if (!string.IsNullOrEmpty(key)) completed.Add(key);
		// The snapshot includes the current read keys and play time, so this write also settles
		// any dirty state.
		var next = new SystemData { version = 1, readKeys = new List<string>(_read), playSeconds = _playSeconds, completedImports = new List<string>(completed) };
		// The cache changes only after a successful write; on failure the old import list and the
		// dirty flags stay as they were.
		if (!SaveStore.WriteAtomic(SaveStore.SystemPath, JsonUtility.ToJson(next))) return false;
		_sys = next; _readDirty = _playDirty = false;
		_nextPlayFlush = Time.unscaledTime + Mathf.Max(1f, PlayFlushIntervalSec);
		++SystemFlushes; return true;
	}
	internal static IEnumerable<string> ReadKeysFromFile(string path) =>
		AtomicSaveFile.ReadValidated<SystemData>(path, d => d.version == 1 && d.readKeys != null, out _)?.readKeys
		?? new List<string>();

	internal static bool FlushLoaded() {
		if (_sys == null) return true;
		FlushSystem(force: true);
		// The result reports whether everything reached disk; a failed forced write leaves the
		// flags set.
		return !_readDirty && !_playDirty;
	}

	public static void MarkRead(string key) { EnsureSystem(); if (_read.Add(key)) _readDirty = true; }

	public static double TotalPlaySeconds { get { EnsureSystem(); return _playSeconds; } }

	public static void AddPlayTime(float dt) {
		EnsureSystem(); _playSeconds += dt; _playDirty = true;
		if (float.IsNegativeInfinity(_nextPlayFlush))
			_nextPlayFlush = Time.unscaledTime + Mathf.Max(1f, PlayFlushIntervalSec);
	}

	public static bool FlushSystem(bool force = false) {
		SaveStore.DrainPendingWrites();
		EnsureSystem();
		if (!_readDirty && !_playDirty) return true;
		// For example, with the 30 s interval and the last write at t = 0, play time added at t =
		// 5 is skipped until t = 30, unless read keys changed or force is set.
		bool playDue = _playDirty && Time.unscaledTime >= _nextPlayFlush;
		if (!force && !_readDirty && !playDue) { ++SystemFlushSkips; return true; }
		_sys.readKeys = new List<string>(_read); _sys.playSeconds = _playSeconds;
		if (SaveStore.WriteAtomic(SaveStore.SystemPath, JsonUtility.ToJson(_sys))) {
			_readDirty = _playDirty = false;
			_nextPlayFlush = Time.unscaledTime + Mathf.Max(1f, PlayFlushIntervalSec);
			++SystemFlushes;
			return true;
		} return false;
	}

	public static void FlushSystemAsync(bool force = false, Action<string> onDone = null) {
		EnsureSystem();
		// With force and a callback, a clean state still queues a write, so the callback receives
		// a real write result.
		if (!_readDirty && !_playDirty && (!force || onDone == null)) { onDone?.Invoke(null); return; }
		bool playDue = _playDirty && Time.unscaledTime >= _nextPlayFlush;
		if (!force && !_readDirty && !playDue) { ++SystemFlushSkips; onDone?.Invoke(null); return; }
		var data = new SystemData { version = 1, readKeys = new List<string>(_read), playSeconds = _playSeconds, completedImports = _sys.completedImports == null ? null : new List<string>(_sys.completedImports) };
		string path = SaveStore.SystemPath;
		// Flags are cleared when the write is queued; the completion callback sets both again on
		// error, so the next flush retries.
		_readDirty = _playDirty = false;
		_nextPlayFlush = Time.unscaledTime + Mathf.Max(1f, PlayFlushIntervalSec);
		// Serialising here, rather than inside the queued write, fixes the content at the moment
		// of queuing.
		string json = JsonUtility.ToJson(data);
		SaveStore.EnqueueWrite(() => AtomicSaveFile.Write(path, json), error => {
			if (error != null) _readDirty = _playDirty = true;
			else ++SystemFlushes;
			onDone?.Invoke(error);
		});
	}

	// For tests: forget the cached system file.
	internal static void Reset() { _sys = null; _read = null; _playSeconds = 0; _readDirty = _playDirty = false; ResetFlushStats(); }
}
}
