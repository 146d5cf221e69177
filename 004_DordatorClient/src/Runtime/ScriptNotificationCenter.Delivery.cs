using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private const string DeliveryAdded = "已记录";
    private const string DeliveryShown = "已显示";
    private const string DeliveryFailed = "系统通知显示失败";
    private const string DeliveryRemoved = "已撤回";
    private const string DeliveryStaleRemoved = "已过期撤回";
    private const string DeliveryRemoveFailed = "撤回失败";
    private const string ActionCopied = "已复制";
    private const string ActionCopyFailed = "复制失败";
    private const string ActionOpenRequested = "已请求打开";
    private const string ActionOpenFailed = "打开失败";
    private const string ActionMediaOpenRequested = "已请求打开媒体";
    private const string ActionMediaOpenFailed = "打开媒体失败";
    private const string ActionInvalid = "操作无效";
    private const string AttachmentNotLoaded = "未加载";
    private const string AttachmentLoading = "加载中";
    private const string AttachmentReady = "已就绪";
    private const string AttachmentCancelled = "已取消";
    private const string AttachmentUnavailable = "不可用";
    private const string AttachmentFailed = "加载失败";
    private const string AttachmentSubmitted = "已提交";
    private const string AttachmentRejected = "被系统拒绝";
    private const string AttachmentInterrupted = "已中断";

    /// <summary>How long an auto-dismissing notification stays in the system notification center.</summary>
    private static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Shows a recorded notification through the platform. Nothing is shown once the caller's scope
    /// is no longer current or the record was withdrawn (its epoch replaced) meanwhile. An image the
    /// platform refuses is dropped and the notification shown without it.
    /// </summary>
    private async Task DeliverCoreAsync(Guid id, string? localImagePath, Func<bool> scopeStillCurrent, CancellationToken ct)
    {
        using var activity = Enter();
        using var scope = Linked(ct);
        var token = scope.Token;
        await platformGate.WaitAsync(token);
        try
        {
            ScriptNotificationRecord record;
            object epoch;
            DateTimeOffset? deadline = null;
            await historyGate.WaitAsync(token);
            try
            {
                await EnsureLoadedAsync(token);
                var found = records.Find(r => r.Id == id);
                if (found is null || !deliveryEpochs.TryGetValue(id, out var current) || !Current(scopeStillCurrent)) return;
                epoch = current;
                if (found.Event.AutoDismiss) deadline = clock.GetUtcNow() + AutoDismissDelay;
                record = found;
            }
            finally
            {
                historyGate.Release();
            }

            var imageFailed = false;
            var shown = await TryShowAsync(record, localImagePath, deadline, token);
            if (!shown && localImagePath is not null)
            {
                imageFailed = true;
                shown = await TryShowAsync(record, null, deadline, token);
            }

            await historyGate.WaitAsync(CancellationToken.None);
            try
            {
                // A record withdrawn or removed while the platform call ran keeps its state; the
                // withdrawal queued for it removes what was shown.
                if (!DeliveryEpochMatches(id, epoch)) return;
                if (shown && deadline is { } dismissAt && records.Find(r => r.Id == id) is { } stored)
                {
                    Replace(stored with { DismissAt = dismissAt });
                    ScheduleDismiss(id, dismissAt);
                }
            }
            finally
            {
                historyGate.Release();
            }

            await UpdateDeliveryAsync(id, shown ? DeliveryShown : DeliveryFailed, imageFailed, clearDeadline: !shown);
        }
        finally
        {
            platformGate.Release();
            Notify();
        }
    }

    private async Task<bool> TryShowAsync(ScriptNotificationRecord record, string? localImagePath, DateTimeOffset? expiresAt,
        CancellationToken ct)
    {
        try
        {
            await platform.ShowAsync(record, localImagePath, expiresAt, ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }
}
