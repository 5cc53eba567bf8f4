/*
 * Decides when to run an asset unload after transitions, using injected callbacks for the released
 * byte count, the clock, a start notice and the unload itself, which returns a completion probe. A
 * sweep is wanted when some bytes are released and either ReleaseThresholdBytes are pending or
 * MinIntervalSec has passed since the last sweep. Begin wraps Run in an OwnedRoutine and disposes
 * any earlier one. Complete is true only when nothing is scheduled and the last unload reports
 * done.
 */
using System;
using System.Collections;
using QuareTor.UI;

namespace Pocket {
/// <summary>When it is worth returning transition bytes to the device.
/// Pure bookkeeping against injected clocks; the owner yields its unload.</summary>
internal sealed class TransitionAssetSweep {
	readonly Func<long> _releasedBytes;
	readonly Func<float> _now;
	readonly Action _markStarted;
	readonly Func<Func<bool>> _unload;
	OwnedRoutine _routine;
	Func<bool> _operationDone;
	bool _scheduled;
	internal bool Complete => !_scheduled && (_operationDone == null || _operationDone());
	internal int Requests { get; private set; }
	internal int Unloads { get; private set; }
	/// <summary>
	/// NegativeInfinity makes the interval test pass for the first sweep, so any released bytes
	/// qualify.
	/// </summary>
	float _lastSweep = float.NegativeInfinity;
	internal float MinIntervalSec = 60f;
	/// <summary>
	/// 16 &lt;&lt; 20 is 16 MiB.
	/// </summary>
	internal long ReleaseThresholdBytes = 16L << 20;

	internal TransitionAssetSweep(Func<long> releasedBytes, Func<float> now,
			Action markStarted, Func<Func<bool>> unload) {
		_releasedBytes = releasedBytes;
		_now = now;
		_markStarted = markStarted;
		_unload = unload;
	}

	internal bool Needed => ShouldSweep(_releasedBytes(), _now() - _lastSweep);
	internal bool ShouldSweep(long releasedBytes, float elapsed) =>
		releasedBytes > 0 && (releasedBytes >= ReleaseThresholdBytes || elapsed >= MinIntervalSec);
	internal OwnedRoutine Begin(bool defer) {
		++Requests; _routine?.Dispose(); _scheduled = true;
		return _routine = new OwnedRoutine(Run(defer));
	}

	IEnumerator Run(bool defer) {
		try {
			if (defer) yield return null; // OnSceneLoaded must return first.
			// While an earlier unload is still running, this request does nothing rather than
			// starting a second unload.
			if (_operationDone != null && !_operationDone()) yield break;
			_operationDone = null;
			if (!Needed) yield break;
			_lastSweep = _now();
			_markStarted();
			_operationDone = _unload();
			++Unloads;
		} finally {
			// The finally block clears _scheduled on early exits and when the routine is disposed.
			_scheduled = false;
		}
	}

	internal void ResetSession() {
		_routine?.Dispose(); _routine = null; _scheduled = false;
		_lastSweep = float.NegativeInfinity;
		if (_operationDone != null && _operationDone())
			_operationDone = null; // never suppress a live platform unload
	}
	internal void ResetForTests() {
		ResetSession(); Requests = Unloads = 0;
		MinIntervalSec = 60f; ReleaseThresholdBytes = 16L << 20;
	}
}
}
