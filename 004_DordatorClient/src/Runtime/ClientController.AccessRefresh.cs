using Dordator.Client.Backend;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    private readonly object backendGate = new();
    private readonly SemaphoreSlim cacheLock = new(1, 1);
    private readonly SemaphoreSlim authenticationLock = new(1, 1);
    private readonly SemaphoreSlim profileMutationFence = new(1, 1);
    private readonly SemaphoreSlim nodeDetectionWrite = new(1, 1);
    private Queue<Task> testTasks = new();
    private Queue<Task> currentTests = new();
    private Task<bool>? backendRefresh;
    private readonly Dictionary<string, string> selectedNodeGroups = new(StringComparer.Ordinal);

    /// <summary>Access can be refreshed from the panel only while a panel client is held.</summary>
    private bool usesBackendFallback => backend is not null;

    /// <summary>
    /// Reads the account and its subscription again through the held panel session and takes them
    /// as the managed access; false when no panel session is held.
    /// </summary>
    private async Task<bool> RunAccessRefreshAsync(Func<AccessClock> clock, CancellationToken ct)
    {
        if (backend is not { } client || accountSession is not { } session) return false;
        PanelAccount account = await client.AccountAsync(session, ct).ConfigureAwait(false);
        PanelSubscription subscription = await client.SubscriptionAsync(session, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (!ReferenceEquals(client, backend) || !ReferenceEquals(session, accountSession)) return false;
        SetManagedAccess(account, subscription);
        return true;
    }

    /// <summary>
    /// Completes after <paramref name="limit"/>, or earlier when the deadline token fires or the
    /// refresh's source is cancelled (the refresh already finished, or the caller gave up).
    /// </summary>
    private static async Task AwaitAccessDeadlineAsync(TimeSpan limit, CancellationTokenSource linked, CancellationToken deadline)
    {
        using CancellationTokenSource either = CancellationTokenSource.CreateLinkedTokenSource(linked.Token, deadline);
        try { await Task.Delay(limit, either.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Publishes the current snapshot again, so derived parts are recomputed.</summary>
    private void RefreshSnapshot() => Set(Snapshot);

    /// <summary>Refreshes the subscriptions of one profile or of all; the batch of <see cref="RefreshProfileSubscriptionsAsync"/>.</summary>
    private Task RunProfileRefreshBatchAsync(string? profileId, bool all, bool automatic, CancellationToken ct) =>
        RefreshProfileSubscriptionsAsync(all, profileId, automatic, ct);

    /// <summary>
    /// Shows a failed operation as the notice (the operation, the error's message and, with
    /// <paramref name="includeCode"/>, the panel's code) and records it in the diagnostics journal.
    /// </summary>
    private void ReportErrorSync(Exception? errorObject = null, string? operation = null, bool includeCode = false)
    {
        if (errorObject is null) return;
        RecordOperationFailure(errorObject);
        string message = errorObject.Message;
        if (includeCode && errorObject is BackendException { Code: { Length: > 0 } code }) message += " (" + code + ")";
        Set(Snapshot with { Notice = operation is null ? message : operation + ": " + message });
    }

    /// <summary>Publishes a snapshot; the same as <see cref="Set"/> without suppressing observer exceptions.</summary>
    private void Publish(ClientSnapshot value) => Set(value);
}
