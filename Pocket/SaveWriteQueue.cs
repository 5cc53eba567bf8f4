/*
 * Runs save writes one at a time on pool threads in the order they were queued, and hands each
 * result back when PumpWrites or DrainPendingWrites delivers it. _pending counts an item from
 * EnqueueWrite until its completion is delivered, so it covers both running work and finished but
 * undelivered work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// セーブの書込みを 1 本の列に並べ、別スレッドで古い順に 1 件ずつ実行する。
    /// 完了通知は PumpWrites / DrainPendingWrites でメインスレッドへ、積んだ順に届ける。
    /// </summary>
    internal static class SaveWriteQueue
    {
        sealed class Item
        {
            internal Func<string> Work;
            internal Action<string> Complete;
            internal string Name;
            internal string Error;
        }

        /// <summary>
        /// Finished items wait here for delivery; it is locked because worker threads add to it.
        /// </summary>
        static readonly Queue<Item> _done = new Queue<Item>();
        static Task _tail = Task.CompletedTask;
        static int _pending;

        /// <summary>書込みが失敗するたびに、その理由で呼ばれる。</summary>
        internal static event Action<string> WriteFailed;

        /// <summary>完了を 1 件届けるたびに増える。画面はこれで再描画の要否を知る。</summary>
        internal static int CompletionRevision { get; private set; }

        /// <summary>未実行の書込みか、まだ届けていない完了がある。</summary>
        internal static bool HasPendingWrites => _pending > 0;

        /// <summary>
        /// work は別スレッドで走り、null か失敗理由を返す (Unity API は使わない)。例外も失敗理由になる。
        /// name はログに出す書込みの名前。
        /// </summary>
        internal static void EnqueueWrite(Func<string> work, Action<string> complete, string name)
        {
            var item = new Item { Work = work, Complete = complete, Name = name };
            _pending++;
            // Each work continues the previous one, so works run one at a time in FIFO order.
            _tail = _tail.ContinueWith(_ => Run(item), TaskScheduler.Default);
        }

        static void Run(Item item)
        {
            // An exception from the work becomes its error message, so the chain keeps running for
            // later items.
            try { item.Error = item.Work(); }
            catch (Exception e) { item.Error = e.Message; }
            lock (_done) _done.Enqueue(item);
        }

        /// <summary>終わった分の完了だけを届ける。待たない。毎フレーム呼ぶ。</summary>
        internal static void PumpWrites()
        {
            // Stops at the first item not yet finished; since items finish in queue order,
            // completions arrive in that order too.
            while (_pending > 0 && Deliver()) { }
        }

        /// <summary>
        /// 積まれた書込みがすべて終わるまで待ち、完了をすべて届ける。完了通知の中から呼んでもよい。
        /// </summary>
        internal static void DrainPendingWrites()
        {
            while (_pending > 0)
            {
                // Waits for the whole chain; callbacks delivered inside the loop may queue more
                // writes, which the outer loop then waits for as well.
                _tail.Wait();
                while (Deliver()) { }
            }
        }

        static bool Deliver()
        {
            Item item;
            lock (_done)
            {
                if (_done.Count == 0) return false;
                item = _done.Dequeue();
            }
            // The item is counted and logged before its callback runs, so a callback that queues
            // or drains sees it already delivered.
            _pending--;
            CompletionRevision++;
            if (item.Error != null)
            {
                Debug.LogWarning($"[Save] 書込失敗: {item.Name} {item.Error}");
                WriteFailed?.Invoke(item.Error);
            }
            item.Complete?.Invoke(item.Error);
            return true;
        }
    }
}
