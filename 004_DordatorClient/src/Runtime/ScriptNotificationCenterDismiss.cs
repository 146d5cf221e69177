/*
 * Turns stored dismiss deadlines into countdown tasks that withdraw the system notification when
 * due. dismissTimers holds at most one DismissTimer per record and is guarded by historyGate,
 * while each running task is also tracked in timerTasks under lifetimeGate so disposal can await
 * it. A timer acts only while it is still the registered one and the record's DismissAt still
 * equals its deadline, so rescheduling or cancelling turns an older task into a no-op.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    /// <summary>
    /// Call with historyGate held; overdue records are queued for the next drain instead of timed.
    /// </summary>
    private void RestoreDismissTimers()
    {
        foreach (var record in records)
            if (record.DismissAt is { } deadline && !dismissTimers.ContainsKey(record.Id))
            {
                if (deadline <= clock.GetUtcNow()) pendingRemovals.Add(record.Id);
                else ScheduleDismiss(record.Id, deadline);
            }
    }

    private void ScheduleDismiss(Guid id, DateTimeOffset deadline)
    {
        CancelDismiss(id);
        // No new timers once disposal has begun.
        if (Volatile.Read(ref disposing) || stopping.IsCancellationRequested) return;
        // Linked to stopping, so disposal cancels every countdown.
        var timer = new DismissTimer(deadline, CancellationTokenSource.CreateLinkedTokenSource(stopping.Token));
        dismissTimers[id] = timer;
        var task = DismissAfterAsync(id, timer);
        lock (lifetimeGate)
            timerTasks.Add(task);
        // Drops the task from timerTasks once it ends, whatever its outcome.
        task.ContinueWith(done =>
        {
            lock (lifetimeGate)
                timerTasks.Remove(done);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Call with historyGate held; cancelling wakes the task, whose finally disposes the source.
    /// </summary>
    private void CancelDismiss(Guid id)
    {
        if (dismissTimers.Remove(id, out var timer))
            timer.Cancellation.Cancel();
    }

    private async Task DismissAfterAsync(Guid id, DismissTimer timer)
    {
        try
        {
            try
            {
                while (true)
                {
                    // Re-reads the clock after every wait and caps each wait at int.MaxValue
                    // milliseconds, so a deadline 30 days away waits 2,147,483,647 ms and then
                    // 444,516,353 ms.
                    var remaining = timer.Deadline - clock.GetUtcNow();
                    if (remaining <= TimeSpan.Zero) break;
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(remaining.TotalMilliseconds, int.MaxValue)), clock,
                        timer.Cancellation.Token);
                }

                timer.Cancellation.Token.ThrowIfCancellationRequested();
                // Enter throws ObjectDisposedException once disposal has begun; the catch below
                // absorbs it.
                using var activity = Enter();
                await platformGate.WaitAsync(timer.Cancellation.Token);
                try
                {
                    await historyGate.WaitAsync(timer.Cancellation.Token);
                    try
                    {
                        // A newer schedule or CancelDismiss replaced this timer, so the record is
                        // not touched.
                        if (!dismissTimers.TryGetValue(id, out var current) || !ReferenceEquals(current, timer)) return;
                        if (records.Find(r => r.Id == id)?.DismissAt != timer.Deadline) return;
                        // Unregistered while the gate is held, and the gate is released before
                        // RequestRemoveAsync because that method takes historyGate itself.
                        dismissTimers.Remove(id);
                    }
                    finally
                    {
                        historyGate.Release();
                    }

                    if (await RequestRemoveAsync(id, timer.Cancellation.Token))
                        await CompleteRemovalAsync(id, timer.Deadline);
                }
                finally
                {
                    platformGate.Release();
                    Notify();
                }
            }
            catch (OperationCanceledException) when (timer.Cancellation.IsCancellationRequested)
            {
                // 替换、撤回或停止取消了倒计时。
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref disposing))
            {
                // 关闭过程中到期的回调不再处理。
            }
        }
        finally
        {
            // 只移除仍属于当前记录的计时器。
            await historyGate.WaitAsync(CancellationToken.None);
            try
            {
                if (dismissTimers.TryGetValue(id, out var current) && ReferenceEquals(current, timer))
                {
                    dismissTimers.Remove(id);
                }
            }
            finally
            {
                historyGate.Release();
                // Disposed only after leaving dismissTimers, so CancelDismiss can no longer reach
                // it.
                timer.Cancellation.Dispose();
            }
        }
    }
}
