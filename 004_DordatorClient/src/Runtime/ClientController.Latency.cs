/*
 * Measures node latency through the service, runs three background loops (connection monitor,
 * subscription scheduler, folder-sync scheduler) and performs ticket and commission writes. Each
 * loop swallows ordinary failures so one bad pass does not end it, and returns quietly only when
 * its own token is cancelled. The mutations rethrow confirmed rejections and expired sessions
 * unchanged. Any other failure is recorded in Snapshot as an Unknown outcome with NeedsRefresh
 * set. On success the Accepted result is published first, and the follow-up refresh is
 * best-effort.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using Local = baa.dli;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Returns the reported delay in milliseconds, from 1 to 65535, or -1 for a failed, timed-out
    /// or out-of-range reply.
    /// </summary>
    private async Task<int> MeasureTargetAsync(
        NodeInventoryTarget target,
        LatencyPolicy policy,
        string testUrl,
        string? probeId,
        CancellationToken ct)
    {
        var name = Uri.EscapeDataString(target.Name);
        // Targets with a provider get a route carrying both the escaped provider and the escaped
        // name; otherwise only the name is used, so characters such as slashes in names cannot
        // split the path.
        var route = target.Provider is null
            ? Local.aHW() + name + Local.BGb()
            : Local.BGa() + Uri.EscapeDataString(target.Provider) + Local.EF() + name + Local.BGB();
        route = route +
            Local.BGC() + policy.DelayTimeoutMs.ToString(CultureInfo.InvariantCulture) +
            Local.BGc() + Uri.EscapeDataString(testUrl);
        using var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The local deadline is the probe timeout plus 2000 ms of slack (DelayTimeoutMs 5000 gives
        // 7000 ms), so the service's own timeout can answer first; the linked source still follows
        // the caller's ct.
        source.CancelAfter(policy.DelayTimeoutMs + 2000);
        try
        {
            source.Token.ThrowIfCancellationRequested();
            var request = new ServiceRequest(
                probeId is null ? ServiceAction.Get : ServiceAction.Delay,
                null,
                route,
                null,
                null,
                probeId,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                false);
            var task = service.SendAsync(request, source.Token);
            latencyRequests.Add(task);
            // WaitAsync ends this await when the token fires, even if the sent task itself does
            // not observe cancellation.
            var reply = await task.WaitAsync(source.Token);
            // A null Data falls back to Local.avb(); a body that is not a JSON object leaves body
            // null and yields -1.
            var body = JsonNode.Parse(reply.Data ?? Local.avb()) as JsonObject;
            // Zero, negative, above 65535 or non-integer values all fall through to -1.
            if (body is not null &&
                body[Local.aXv()] is JsonValue value &&
                value.TryGetValue<int>(out var kernelDelay) &&
                kernelDelay is > 0 and <= 65535)
            {
                return kernelDelay;
            }

            return -1;
        }
        catch (Exception error) when (
            error is InvalidOperationException or
            IOException or
            System.Text.Json.JsonException or
            OperationCanceledException)
        {
            return -1;
        }
    }

    private async Task ConnectionMonitorAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A true result means the wait ended early, so the pass is skipped and the next
                // wait uses a freshly computed delay.
                var wake = await providerIntervalWake.WaitAsync(
                    ConnectionMonitorDelay(DateTimeOffset.UtcNow), ct);
                if (wake) continue;
                // While startup storage is busy, only RefreshAsync runs, and its failures are
                // ignored unless ct itself was cancelled.
                if (startupStorageBusy)
                {
                    try
                    {
                        await RefreshAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                    }

                    continue;
                }
                var offline = offlineLatency;
                // In offline-latency mode only the heartbeat runs; provider-interval and geo
                // maintenance are skipped for that pass.
                if (offline is not null)
                {
                    await HeartbeatOfflineLatencyAsync(offline, ct);
                    continue;
                }
                else
                {
                    await MonitorConnectionOnceAsync(ct);
                }

                // Each maintenance step has its own try, so a failure in provider intervals does
                // not stop geo resources from being maintained.
                try
                {
                    await MaintainProviderIntervalsAsync(DateTimeOffset.UtcNow, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                }

                try
                {
                    await MaintainGeoResourcesAsync(DateTimeOffset.UtcNow, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task SubscriptionSchedulerAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
        try
        {
            // The refresh run is started but not awaited, so ticks keep coming; checking
            // IsCompleted keeps two refresh runs from overlapping.
            while (await timer.WaitForNextTickAsync(ct))
            {
                var run = subscriptionRefreshRun;
                if (run is null || run.IsCompleted)
                {
                    subscriptionRefreshRun = RefreshDueSubscriptionsAsync(ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task FolderSyncSchedulerAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes first, so no sync starts immediately when the loop begins.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                if (!CanAutomaticallySyncFolder)
                {
                    continue;
                }

                try
                {
                    await StartFolderSyncAsync(ct, automatic: true);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task MutateTicketAsync(
        TicketMutationKind kind,
        string? text,
        long id,
        PanelSession session,
        CancellationToken ct)
    {
        // The previous result is cleared first, so a failure before the write leaves no stale
        // outcome on screen.
        Set(Snapshot with { LastTicketMutation = null }, false);
        if (kind == TicketMutationKind.Reply)
        {
            text = Required(text, Local.Zw());
        }

        // The detail is refreshed before writing, so CanReply reflects the backend's current state
        // rather than a cached one.
        await RefreshTicketDetailAsync(id, session, ct);
        var ticketId = id.ToString(CultureInfo.InvariantCulture);
        // Single throws if the ticket is missing from Snapshot.Tickets after the refresh or
        // appears more than once.
        var current = Snapshot.Tickets.Single(x => x.Id == ticketId);
        if (!current.CanReply)
        {
            throw new InvalidOperationException(L.T(Local.BGF()));
        }

        ct.ThrowIfCancellationRequested();

        try
        {
            var response = kind == TicketMutationKind.Reply
                ? await backend.ReplyToTicketAsync(id, text!, session, ct)
                : await backend.CloseTicketAsync(id, session, ct);
            _ = Protocol.RequiredString(response, Local.aQU());
        }
        catch (BackendException error)
            when (error.ConfirmedRejection || error.Kind == BackendErrorKind.SessionExpired)
        {
            throw;
        }
        catch (Exception error)
        {
            // Any other failure leaves it unknown whether the write landed.
            // PreviousMatchingReplies holds the Ids of the user's own messages already carrying
            // this text: with earlier "ok" replies a and b, the set is {a,b}, so a later "ok"
            // outside the set must be newer than this attempt.
            var unknownNotice = L.T(Local.BGf());
            Set(Snapshot with
            {
                LastTicketMutation = new TicketMutationResult(
                    ticketId,
                    kind,
                    TicketMutationOutcome.Unknown,
                    NeedsRefresh: true)
                {
                    PendingReply = text,
                    PreviousMatchingReplies = text is null
                        ? null
                        : current.MessageItems
                            .Where(item => item.IsMe == true && item.Text == text)
                            .Select(item => item.Id)
                            .ToHashSet(StringComparer.Ordinal)
                },
                Notice = unknownNotice
            }, false);
            throw new InvalidOperationException(unknownNotice, error);
        }

        // Accepted is published before the follow-up refresh, so a refresh failure cannot hide a
        // write the backend already took.
        Set(Snapshot with
        {
            LastTicketMutation = new TicketMutationResult(
                ticketId,
                kind,
                TicketMutationOutcome.Accepted,
                NeedsRefresh: true),
            Notice = kind == TicketMutationKind.Reply
                ? L.T(Local.BGG())
                : L.T(Local.aVp())
        }, false);

        // The backend already accepted the mutation. Timeline refresh is useful best-effort work.
        try
        {
            await RefreshTicketDetailAsync(id, session, ct);
        }
        catch (BackendException error)
            when (error.Kind == BackendErrorKind.SessionExpired)
        {
            throw;
        }
        catch (Exception)
        {
            // Only Notice changes here; the Accepted result stays in place.
            Set(Snapshot with
            {
                Notice = L.T(Local.BGg())
            }, false);
        }
    }

    private async Task MutateCommissionAsync(
        CommissionMutationKind kind,
        Func<Task<JsonElement>> write,
        PanelSession session,
        CancellationToken ct)
    {
        string notice;
        try
        {
            // The caller's delegate performs the actual backend write, and the string field from
            // its response becomes the user-facing notice.
            var response = await write();
            notice = Protocol.RequiredString(response, Local.aQU());
        }
        catch (BackendException error)
            when (error.ConfirmedRejection || error.Kind == BackendErrorKind.SessionExpired)
        {
            throw;
        }
        catch (Exception error)
        {
            // The exception message serves as both the stored detail and the notice, and the
            // original exception is rethrown unchanged.
            Set(Snapshot with
            {
                LastCommissionMutation = new CommissionMutationResult(
                    kind, CommissionMutationOutcome.Unknown, true, error.Message),
                Notice = error.Message
            }, false);
            throw;
        }

        var result = new CommissionMutationResult(kind, CommissionMutationOutcome.Accepted, true, notice);
        Set(Snapshot with { LastCommissionMutation = result, Notice = notice }, false);

        try
        {
            if (kind == CommissionMutationKind.Transfer)
            {
                // A null balance throws, which lands in the generic catch below and only swaps the
                // notice.
                var cents = await LoadCommissionBalanceAsync(session, ct) ??
                    throw new InvalidOperationException(L.T(Local.BGE()));
            }
            else
            {
                await RefreshTicketsAsync(ct, false);
            }
            // NeedsRefresh is cleared only after the follow-up load succeeds; if the load fails,
            // the stored result keeps NeedsRefresh true.
            Set(Snapshot with { LastCommissionMutation = result with { NeedsRefresh = false } }, false);
        }
        catch (BackendException error) when (error.Kind == BackendErrorKind.SessionExpired)
        {
            throw;
        }
        catch (Exception)
        {
            Set(Snapshot with
            {
                Notice = L.T(Local.BGe())
            }, false);
        }
    }
}
