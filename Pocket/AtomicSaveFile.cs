/*
 * Saves JSON text through the shared AtomicFile writer with a ".bak" sibling, and reads it back by
 * trying the main file first and then the ".bak" file. A candidate counts only when a
 * caller-supplied parse returns non-null; otherwise the next candidate is tried.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using QuareTor.Rendering;

namespace Pocket {
	/// <summary>
	/// 清書・読込検証を共通の AtomicFile 実装へ委ねる互換層。
	/// </summary>
	internal static class AtomicSaveFile {
		internal const int ReadAttempts = 3;

		/// <summary>
		/// Returns null on success and the exception message on failure, so callers check for a
		/// non-null string instead of catching.
		/// </summary>
		internal static string Write(string path, string json) {
			try {
				AtomicFile.WriteText(path, json,
					path + ".bak", false, null);
				return null;
			} catch (Exception error) {
				return error.Message;
			}
		}

		internal static T ReadValidated<T>(string path, Func<T, bool> valid,
			out bool anyFile, Action onRead = null) where T : class {
			// JSON that parses but fails the validator becomes null, so the loop moves on to the
			// backup.
			return ReadParsed(path, json => {
				var value = JsonUtility.FromJson<T>(json);
				return value != null && valid(value) ? value : null;
			}, out anyFile, onRead);
		}

		internal static T ReadParsed<T>(string path, Func<string, T> parse,
			out bool anyFile, Action onRead = null) where T : class {
			return ReadParsed(path, parse, out anyFile, out _, onRead, true);
		}

		internal static T ReadParsed<T>(string path, Func<string, T> parse,
			out bool anyFile, out bool readFailed,
			Action onRead = null, bool backupOnReadError = false)
			where T : class {
			anyFile = false;
			readFailed = false;
			for (var attempt = 0; attempt < 2; attempt++) {
				var file = attempt == 0 ? path : path + ".bak";
				string json;
				try {
					if (!File.Exists(file)) continue;
					anyFile = true;
					onRead?.Invoke();
					json = ReadText(file);
				} catch (Exception error) when (error is IOException
					|| error is UnauthorizedAccessException) {
					Debug.LogWarning($"[Save] 読込失敗: {file} {error.Message}");
					// Only a failed read of the main file sets readFailed; with backupOnReadError
					// false the caller gets null and readFailed instead of backup data.
					if (attempt == 0) {
						readFailed = true;
						if (!backupOnReadError) return null;
					}
					continue;
				}
				try {
					var value = parse(json);
					if (value != null) return value;
				} catch (Exception error) {
					Debug.LogWarning($"[Save] 読込失敗: {file} {error.Message}");
				}
			}
			return null;
		}

		internal static string ReadText(string path) {
			// 他プロセスがファイルを書いている最中は ReadAllText で共有違反になり得る
			// ため、短い待機だけを一時障害として扱う。破損は retry せず失敗
			// させて主/予備への切替へ進む。
			for (var attempt = 1; ; attempt++) {
				try {
					return File.ReadAllText(path);
				} catch (IOException)
					when (attempt < ReadAttempts && File.Exists(path)) {
					// With ReadAttempts at 3 this waits 20 ms and then 40 ms; the third
					// IOException, or any IOException once the file is gone, reaches the caller.
					Thread.Sleep(20 * attempt);
				}
			}
		}
	}
}
