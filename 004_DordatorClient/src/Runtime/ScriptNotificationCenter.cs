/*
 * Keeps the in-memory notification history, persists it through the history store and withdraws
 * system notifications through the platform. Public operations enter an activity and link the
 * caller's token to the shutdown token. They change state under historyGate, publish a fresh
 * immutable snapshot, and raise Changed only after the gate is released. Platform refresh, removal
 * and clear work runs under platformGate, which is taken before historyGate and never while
 * historyGate is held, because neither semaphore is reentrant. Ids whose system notification still
 * has to go stay in pendingRemovals until a platform removal succeeds, so later drains retry
 * failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter : IAsyncDisposable
{
    /// <summary>
    /// ReadError is also reported when the store blocks writes and when the platform state refresh
    /// fails.
    /// </summary>
    private const string ReadError = "读取通知历史失败，原文件已保留；明确清空可重建历史。";
    private const string SaveError = "保存通知历史失败；当前记录仍可查看，重新启动后可能未保留本次变化。";
    private const string RemoveError = "系统通知撤回未完成；本地历史状态不受影响。";
    /// <summary>
    /// historyGate guards records, the id sets, both dictionaries, the loaded flag and the error
    /// fields; platformGate serialises refresh, removal and clear calls to the platform.
    /// </summary>
    private readonly SemaphoreSlim historyGate = new(1, 1);
    private readonly SemaphoreSlim platformGate = new(1, 1);
    private readonly ScriptNotificationHistoryStore store;
    private readonly IScriptNotificationPlatform platform;
    private readonly TimeProvider clock;
    /// <summary>
    /// Newest first, capped at 100 entries by RecordAsync.
    /// </summary>
    private readonly List<ScriptNotificationRecord> records = [];
    /// <summary>
    /// Ids still owed a system-side removal; an entry outlives its record and leaves only when a
    /// platform removal or a clear-all succeeds.
    /// </summary>
    private readonly HashSet<Guid> pendingRemovals = [];
    /// <summary>
    /// Mirrors the records whose attachment status is Loading; Replace keeps the two in step.
    /// </summary>
    private readonly HashSet<Guid> loadingMediaIds = [];
    /// <summary>
    /// A fresh object per record serves as its delivery epoch and is compared by reference, so
    /// replacing it makes any holder of the old object stale.
    /// </summary>
    private readonly Dictionary<Guid, object> deliveryEpochs = [];
    private readonly Dictionary<Guid, DismissTimer> dismissTimers = [];
    /// <summary>
    /// Guards activeOperations, disposing, operationsDrained, disposal and timerTasks.
    /// </summary>
    private readonly object lifetimeGate = new();
    /// <summary>
    /// Cancelled when disposal starts; every operation token and dismiss timer is linked to it.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly HashSet<Task> timerTasks = [];
    /// <summary>
    /// Set even when loading fails, so a broken history file is not re-read on every call.
    /// </summary>
    private bool loaded;
    private ScriptNotificationSnapshot snapshot = ScriptNotificationSnapshot.Empty;
    private ScriptNotificationSystemState systemState;
    private string? historyError;
    private string? systemError;
    /// <summary>
    /// Created by DisposeAsync and completed once activeOperations reaches zero.
    /// </summary>
    private TaskCompletionSource? operationsDrained;
    private Task? disposal;
    private int activeOperations;
    private bool disposing;

    internal ScriptNotificationCenter(ScriptNotificationHistoryStore store, IScriptNotificationPlatform platform,
        TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.platform = platform;
        clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Lock-free read of the last published snapshot; only Publish writes it, always with a new
    /// object.
    /// </summary>
    internal ScriptNotificationSnapshot Snapshot => Volatile.Read(ref snapshot);

    /// <summary>
    /// Raised synchronously after the gates are released, so a handler that reads Snapshot or
    /// starts another operation does not wait on a gate this call still holds.
    /// </summary>
    internal event EventHandler? Changed;

    internal async Task InitializeAsync(CancellationToken ct = default)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await historyGate.WaitAsync(token);
        try
        {
            await EnsureLoadedAsync(token);
            // Deadlines already past are queued here and handled by the platform refresh below;
            // later deadlines get a timer.
            RestoreDismissTimers();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }

        // Listeners see the loaded history before the slower platform refresh runs.
        Notify();
        await RefreshPlatformCoreAsync(token);
    }

    internal async Task<Guid> RecordAsync(ScriptNotificationEvent value, CancellationToken ct = default)
    {
        // Computed before Enter, so a failure here leaves no activity counted and no state
        // touched.
        var retained = value.ForHistory();
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        Guid id;
        await historyGate.WaitAsync(token);
        try
        {
            await EnsureLoadedAsync(token);
            token.ThrowIfCancellationRequested();
            id = Guid.NewGuid();
            // Each new record starts its own delivery epoch.
            deliveryEpochs[id] = new();
            // Index 0 keeps the list newest first; a media URL starts the attachment as NotLoaded,
            // otherwise the status stays null.
            records.Insert(0, new(id, clock.GetUtcNow(), retained, ScriptNotificationCenter.DeliveryAdded,
                DismissAt: null, ActionResult: null,
                AttachmentStatus: retained.MediaUrl is null ? null : AttachmentText(ScriptNotificationAttachmentStatus.NotLoaded)));
            // 历史最多保留 100 条；被淘汰记录的系统通知进入删除队列。
            while (records.Count > 100)
            {
                // With 100 records, inserting one more evicts index 100, the oldest, and queues
                // its system notification; that queue is drained by later refreshes or removals,
                // not here.
                var evicted = records[^1].Id;
                records.RemoveAt(records.Count - 1);
                CancelDismiss(evicted);
                loadingMediaIds.Remove(evicted);
                deliveryEpochs.Remove(evicted);
                pendingRemovals.Add(evicted);
            }

            // Save failures are not thrown, only recorded in historyError, so the id is returned
            // even when the write fails.
            await PersistAsync();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }

        Notify();
        return id;
    }

    internal Task DeliverAsync(Guid id, Func<bool> scopeStillCurrent, CancellationToken ct = default) =>
        DeliverCoreAsync(id, null, scopeStillCurrent, ct);

    internal Task DeliverWithLocalImageAsync(Guid id, string localImagePath, Func<bool> scopeStillCurrent,
        CancellationToken ct = default)
    {
        // Only drive-letter paths such as C:\img\a.png pass; a path starting with two backslashes,
        // or one with a colon after the drive prefix such as C:\a.png:x, is rejected.
        if (string.IsNullOrWhiteSpace(localImagePath) || !Path.IsPathFullyQualified(localImagePath) ||
            localImagePath.StartsWith(@"\\", StringComparison.Ordinal) ||
            localImagePath.Length < 3 || !char.IsAsciiLetter(localImagePath[0]) ||
            localImagePath.Substring(1, 2) != @":\" || localImagePath[3..].Contains(':'))
            throw new InvalidDataException("通知图片本地路径必须是完整绝对路径。");
        // GetFullPath collapses a path such as C:\a\..\b.png into C:\b.png before delivery.
        return DeliverCoreAsync(id, Path.GetFullPath(localImagePath), scopeStillCurrent, ct);
    }

    internal async Task RefreshSystemStateAsync(CancellationToken ct = default)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await RefreshPlatformCoreAsync(token);
    }

    /// <summary>
    /// Callers must not hold historyGate; Changed is raised even when the refresh fails or is
    /// cancelled.
    /// </summary>
    private async Task RefreshPlatformCoreAsync(CancellationToken ct)
    {
        await platformGate.WaitAsync(ct);
        try
        {
            await RefreshPlatformStateAsync(ct);
            await DrainRemovalsAsync(ct);
        }
        finally
        {
            platformGate.Release();
            Notify();
        }
    }

    private async Task RefreshPlatformStateAsync(CancellationToken ct)
    {
        // Any failure except the caller's cancellation leaves the state Unavailable with
        // ReadError, including a cancellation the platform raises on its own.
        var state = ScriptNotificationSystemState.Unavailable;
        string? error = null;
        try
        {
            // The platform is queried without historyGate held; only the outcome is stored under
            // it.
            await platform.RefreshAsync(ct);
            state = platform.SystemState;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            error = ReadError;
        }

        await historyGate.WaitAsync(ct);
        try
        {
            systemState = state;
            systemError = error;
            Publish();
        }
        finally
        {
            historyGate.Release();
        }
    }

    internal async Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await historyGate.WaitAsync(token);
        try
        {
            await EnsureLoadedAsync(token);
            // An id not in the history is still queued, so its system notification can still be
            // withdrawn.
            records.RemoveAll(r => r.Id == id);
            CancelDismiss(id);
            loadingMediaIds.Remove(id);
            deliveryEpochs.Remove(id);
            pendingRemovals.Add(id);
            await PersistAsync();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }

        Notify();
        // Drains every queued id, not only this one, after the local removal is already saved.
        await platformGate.WaitAsync(token);
        try
        {
            await DrainRemovalsAsync(token);
        }
        finally
        {
            platformGate.Release();
            Notify();
        }
    }

    internal async Task ClearAsync(CancellationToken ct = default)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        // platformGate stays held for the whole clear, so no drain or dismiss timer can act
        // between the local wipe and RemoveAllAsync.
        await platformGate.WaitAsync(token);
        try
        {
            var cleared = false;
            await historyGate.WaitAsync(token);
            try
            {
                try
                {
                    // The store is cleared first; if that fails, the in-memory records stay as
                    // they were and no platform call is made.
                    await store.ClearAsync(token);
                    foreach (var record in records)
                    {
                        CancelDismiss(record.Id);
                        // Each record's system notification is queued, so a failed RemoveAllAsync
                        // leaves them for later drains to retry one by one.
                        pendingRemovals.Add(record.Id);
                    }

                    records.Clear();
                    loadingMediaIds.Clear();
                    deliveryEpochs.Clear();
                    // Marking the history loaded with no error is how a history that failed to
                    // load gets rebuilt.
                    loaded = true;
                    historyError = null;
                    cleared = true;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    historyError = ReadError;
                }

                Publish();
            }
            finally
            {
                historyGate.Release();
            }

            if (!cleared) return;
            try
            {
                // Any failure or cancellation from here on is caught below and recorded as
                // RemoveError, so ClearAsync still completes normally.
                await platform.RemoveAllAsync(token);
                // Waited without cancellation so a platform clear that already succeeded is always
                // recorded.
                await historyGate.WaitAsync(CancellationToken.None);
                try
                {
                    pendingRemovals.Clear();
                    systemError = null;
                    Publish();
                }
                finally
                {
                    historyGate.Release();
                }
            }
            catch
            {
                // 公开 Clear 只报告本地历史结果；批量移除失败记为系统状态错误，不推翻本地清空。
                await SetSystemErrorAsync(RemoveError);
            }
        }
        finally
        {
            platformGate.Release();
            Notify();
        }
    }

    /// <summary>
    /// An undefined result value throws only when the record exists, because the mapping runs
    /// inside the update.
    /// </summary>
    internal Task SetActionResultAsync(Guid id, ScriptNotificationActionResult result,
        CancellationToken ct = default) =>
        UpdateRecordAsync(id, r => r with { ActionResult = ScriptNotificationCenter.ActionText(result) }, ct);

    internal Task SetAttachmentStatusAsync(Guid id, ScriptNotificationAttachmentStatus status,
        CancellationToken ct = default) =>
        UpdateRecordAsync(id, r => r with { AttachmentStatus = AttachmentText(status) }, ct);

    private async Task UpdateRecordAsync(Guid id, Func<ScriptNotificationRecord, ScriptNotificationRecord> update,
        CancellationToken ct)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await historyGate.WaitAsync(token);
        try
        {
            await EnsureLoadedAsync(token);
            // An unknown id writes and publishes nothing, but Changed is still raised.
            var record = records.Find(r => r.Id == id);
            if (record is not null)
            {
                Replace(update(record));
                await PersistAsync();
                Publish();
            }
        }
        finally
        {
            historyGate.Release();
        }

        Notify();
    }

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        if (loaded) return;
        try
        {
            // Loaded records are appended to the existing readonly list instead of replacing it.
            var previousRecords = records;
            var loadedRecords = await store.LoadAsync(ct);
            previousRecords.AddRange(loadedRecords);
            // Iterates a copy because Replace writes into records.
            foreach (var record in records.ToArray())
            {
                deliveryEpochs[record.Id] = new();
                // Replace also removes the id from loadingMediaIds once the status is Interrupted.
                if (record.AttachmentStatus == ScriptNotificationCenter.AttachmentText(ScriptNotificationAttachmentStatus.Loading))
                    // 上次运行中的 Loading 标记只能降级为中断。
                    Replace(record with
                    {
                        AttachmentStatus = ScriptNotificationCenter.AttachmentText(ScriptNotificationAttachmentStatus.Interrupted)
                    });
            }

            historyError = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // A failed load keeps what is in memory, records ReadError and still marks the history
            // loaded; only ClearAsync resets that.
            historyError = ReadError;
        }

        loaded = true;
        Publish();
    }

    /// <summary>
    /// Callers hold platformGate; the ids are copied under historyGate and the platform calls run
    /// without it.
    /// </summary>
    private async Task DrainRemovalsAsync(CancellationToken ct)
    {
        Guid[] ids;
        await historyGate.WaitAsync(ct);
        try
        {
            ids = pendingRemovals.ToArray();
        }
        finally
        {
            historyGate.Release();
        }

        foreach (var id in ids)
        {
            // A removal failure moves on to the next id, while a cancellation stops the loop and
            // leaves the rest queued.
            var removed = await RequestRemoveAsync(id, ct);
            // No deadline check here: a drained removal marks the record removed whatever its
            // DismissAt.
            if (removed) await CompleteRemovalAsync(id, expectedDeadline: null);
        }
    }

    internal async Task<bool> RequestSystemRemovalAsync(Guid id, CancellationToken ct = default)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("系统通知删除请求必须指定历史记录。", nameof(id));
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await historyGate.WaitAsync(token);
        try
        {
            // Replacing the epoch first makes any delivery still holding the old one fail
            // DeliveryEpochMatches.
            if (deliveryEpochs.ContainsKey(id))
                deliveryEpochs[id] = new();
        }
        finally
        {
            historyGate.Release();
        }

        await platformGate.WaitAsync(token);
        bool removed;
        try
        {
            removed = await RequestRemoveAsync(id, token);
            // On platform failure the id stays queued with systemError set, and false is returned.
            if (!removed) return false;
            await CompleteRemovalAsync(id, expectedDeadline: null);
            await historyGate.WaitAsync(CancellationToken.None);
            try
            {
                // The error clears only when no other removal is still pending.
                if (pendingRemovals.Count == 0) systemError = null;
                Publish();
                return true;
            }
            finally
            {
                historyGate.Release();
            }
        }
        finally
        {
            platformGate.Release();
            Notify();
        }
    }

    // 只有平台移除成功才移出待删除清单；失败时保留清单以便重试。
    private async Task<bool> RequestRemoveAsync(Guid id, CancellationToken ct)
    {
        var removed = false;
        try
        {
            await platform.RemoveAsync(id, ct);
            removed = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
        }

        // Waited without cancellation so the bookkeeping always matches what the platform call
        // did.
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            if (removed)
            {
                pendingRemovals.Remove(id);
            }
            else
            {
                // Added on failure too, because the timer path removes ids that were never queued.
                pendingRemovals.Add(id);
                systemError = RemoveError;
            }

            Publish();
        }
        finally
        {
            historyGate.Release();
        }

        return removed;
    }

    private async Task CompleteRemovalAsync(Guid id, DateTimeOffset? expectedDeadline)
    {
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            var current = records.Find(r => r.Id == id);
            // The dismiss timer passes its deadline; if the record was rescheduled or its deadline
            // cleared meanwhile, it is left alone.
            if (current is null || expectedDeadline.HasValue && current.DismissAt != expectedDeadline.Value)
                return;
            CancelDismiss(id);
            // The record stays in history; only its delivery state changes and its deadline is
            // cleared.
            Replace(current with { Delivery = ScriptNotificationCenter.DeliveryRemoved, DismissAt = null });
            await PersistAsync();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }
    }

    /// <summary>
    /// On failure the record keeps its deadline, or gets the current time as one, so
    /// RestoreDismissTimers on a later start sees it as due and queues it again.
    /// </summary>
    private async Task RemoveStaleAsync(Guid id)
    {
        var removed = await RequestRemoveAsync(id, CancellationToken.None);
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            var record = records.Find(r => r.Id == id);
            if (record is null) return;
            CancelDismiss(id);
            Replace(record with
            {
                DismissAt = removed ? null : record.DismissAt ?? clock.GetUtcNow(),
                Delivery = removed ? ScriptNotificationCenter.DeliveryStaleRemoved : ScriptNotificationCenter.DeliveryRemoveFailed
            });
            await PersistAsync();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }
    }

    /// <summary>
    /// imageFailed marks the attachment Rejected; clearDeadline also stops the record's countdown
    /// and drops its deadline.
    /// </summary>
    private async Task UpdateDeliveryAsync(Guid id, string delivery, bool imageFailed, bool clearDeadline = false)
    {
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            var record = records.Find(r => r.Id == id);
            if (record is null) return;
            if (clearDeadline) CancelDismiss(id);
            Replace(record with
            {
                Delivery = delivery,
                DismissAt = clearDeadline ? null : record.DismissAt,
                AttachmentStatus = imageFailed
                    ? AttachmentText(ScriptNotificationAttachmentStatus.Rejected)
                    : record.AttachmentStatus
            });
            await PersistAsync();
            Publish();
        }
        finally
        {
            historyGate.Release();
        }
    }

    /// <summary>
    /// Sets only the system error and republishes; records and the removal queue stay as they are.
    /// </summary>
    private async Task SetSystemErrorAsync(string message)
    {
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            systemError = message;
            Publish();
        }
        finally
        {
            historyGate.Release();
        }
    }
}
