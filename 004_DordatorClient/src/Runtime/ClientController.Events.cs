using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Shared;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Owns backend I/O and exposes immutable UI snapshots.</summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task ConsumeNodeDetectionEvents(NodeDetectionSession session, ChannelReader<NodeDetectionEvent> events)
    {
        try
        {
            // Events are applied one at a time under the operation lock, so each snapshot update
            // builds on the one before it and never races another writer.
            await foreach (NodeDetectionEvent item in events.ReadAllAsync())
            {
                await operation.WaitAsync();
                try
                {
                    // Events from a cancelled run, or from a run whose scope no longer matches the
                    // current snapshot, are dropped so that they cannot overwrite newer state.
                    if (session.Cancellation.IsCancellationRequested || !MatchesNodeDetectionScope(session, Snapshot))
                    {
                        continue;
                    }
                    if (item.Kind == NodeDetectionEventKind.Notification)
                    {
                        ScriptNotificationEvent notification = ScriptNotificationParser.Parse(item.Value);
                        CancellationToken token = session.Cancellation.Token;
                        // The scope check is passed along as a callback because delivery happens
                        // later; a notice is sent only while this same run is still current.
                        QueueScriptNotification(notification, () =>
                            !token.IsCancellationRequested && MatchesNodeDetectionScope(session, Snapshot));
                    }
                    NodeDetectionState current = Snapshot.NodeDetection;
                    string displayValue = DisplayDetectionValue(item.Value);
                    // A notification is queued for delivery and also written to the log, with a
                    // prefix chosen by the UI language.
                    NodeDetectionState updated = item.Kind switch
                    {
                        NodeDetectionEventKind.Progress => current with { Progress = displayValue },
                        NodeDetectionEventKind.CachedScript => current with
                        {
                            UsedCachedScript = item.Value.ValueKind == JsonValueKind.True
                        },
                        NodeDetectionEventKind.Log
                            or NodeDetectionEventKind.Error
                            or NodeDetectionEventKind.Notification
                        => current with
                        {
                            Logs = current.Logs
                            .Append((item.Kind == NodeDetectionEventKind.Notification
                                ? L.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                                    ? "订阅通知："
                                    : "Notification: "
                                : string.Empty) + displayValue)
                            .TakeLast(500)
                            .ToArray()
                        },
                        _ => current
                    };
                    Set(Snapshot with { NodeDetection = updated }, false);
                }
                finally
                {
                    operation.Release();
                }
            }
        }
        catch (Exception ex)
        {
            // Failures caused by cancellation or disposal are expected and are not logged.
            if (session.Cancellation.IsCancellationRequested || disposing)
            {
                return;
            }
            RecordOperationFailure(ex);
        }
    }

    private async Task PumpScriptNotificationsAsync()
    {
        try
        {
            await foreach (QueuedNotification item in notificationQueue.Reader.ReadAllAsync(stopping.Token))
            {
                Guid? recorded = null;
                await operation.WaitAsync(stopping.Token);
                try
                {
                    // The record is written under the lock, but delivery happens after the lock is
                    // released, so a slow delivery does not block snapshot updates.
                    if (item.ScopeCurrent() && scriptNotifications is { } center)
                    {
                        recorded = await center.RecordAsync(item.Event, stopping.Token);
                    }
                }
                finally
                {
                    operation.Release();
                }
                // Notices that were skipped or not recorded get a null id and are never delivered.
                if (recorded is { } id && scriptNotifications is { } delivery)
                {
                    // The scope is checked again during delivery because the run may have changed
                    // since the notice was recorded.
                    await delivery.DeliverAsync(id, item.ScopeCurrent, stopping.Token);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (disposing)
        {
        }
    }

    private async Task UpdatePendingOrderAsync(PanelSession session, (string, string) account, CancellationToken ct)
    {
        RecordPage page = await backend!.OrdersPageAsync(1, 10, session, "pending", ct);
        // The account is checked again after the await, so a result that arrives after the account
        // changed is rejected rather than shown.
        CheckDepositAccount(account, session, ct);
        // Only status 0 or 1 is accepted, and a page with a positive total must contain records;
        // otherwise the response counts as malformed.
        if (page.Total < 0 || page.Records.Any(x => Protocol.RequiredInt64(x, "status") is < 0 or > 1) ||
            page.Total > 0 && page.Records.Count == 0)
        {
            throw new BackendException(BackendErrorKind.Response, Localization.L.T("orders.invalid"));
        }
        Set(Snapshot with
        {
            PendingOrder = page.Records
            .Select(OrderSummary)
            .FirstOrDefault()
        }, false);
    }

    internal async Task<ManualImportDraft?> ImportConfigurationAsync(string file, bool manual, CancellationToken ct)
    {
        ManualImportDraft? draft = null;
        // The draft is captured through a callback because the wrapper returns no value.
        await WithMrsPreparationAsync(cancellation => InternalImportConfigurationAsync(file, manual, value => draft = value, cancellation), ct);
        return draft;
    }

    private async Task<JsonElement> LoadBackendErrorsAsync(ClientIdentity identity, bool loadErrorMessages, CancellationToken ct)
    {
        using SiteResolver resolver = CreateSiteResolver();
        SiteResolution resolution = await resolver.ResolveAsync(false, ct);
        using ManagedClient session = PublicManagedClient(resolution.Gateways, identity, loadErrorMessages);
        return await session.ReleaseConfigurationAsync(ct);
    }
}
