using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The service's side of a managed account's download (ClientController.AccountRuntime). The
// service (001 ServiceHost) runs the proxy core for TUN mode and keeps no work queue, leases or
// scheduled-task migrations: a lease is the client's own number, draining and migrating find
// nothing to move, and the configuration is downloaded by the client itself.
internal static class ServiceBroker
{
    private static long nextLease;
    private static long heldLease;

    /// <summary>
    /// Takes the node-download lease after starting the move to the service. A rejection the
    /// caller counts as incomplete fails the lease; one it counts as delivered does not.
    /// </summary>
    internal static async Task<long> AcquireNodeDownloadAsync(this IConnectionService service, CancellationToken ct,
        Func<Exception, TemporaryGatewayOutcome> outcome, Func<Task> initiated)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            await initiated().ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException && outcome(error) == TemporaryGatewayOutcome.Delivered)
        {
        }
        long lease = Interlocked.Increment(ref nextLease);
        Interlocked.Exchange(ref heldLease, lease);
        return lease;
    }

    /// <summary>Gives back the lease held, if any.</summary>
    internal static void Release(IConnectionService service) => Interlocked.Exchange(ref heldLease, 0);

    /// <summary>The node download of a scheduled task under a held lease; the service runs no scheduled task.</summary>
    internal static Task DownloadNodesForScheduledTaskAsync(this IConnectionService service, long lease, string credential,
        string? expiresText = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (lease == 0 || Interlocked.Read(ref heldLease) != lease)
            throw new WorkLeaseUnavailableException("The node-download lease is not held.");
        return Task.CompletedTask;
    }

    /// <summary>Moves scheduled-task work to the service; there is none, so the drains are released at once.</summary>
    internal static Task BeginServiceMigrationForScheduledTaskAsync(this IConnectionService service, string? deviceCredential = null,
        string? expiresText = null, Action? drainRelease = null, Action? drainRelease2 = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        drainRelease?.Invoke();
        drainRelease2?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Waits for queued work to end; the service queues none.</summary>
    internal static Task DrainWorkAsync(this IConnectionService service, bool visible, TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The account's configuration for an update: the caller's own fetch of the address (with its
    /// headers, device fields and proxy port), awaited; the service downloads nothing.
    /// </summary>
    internal static async Task<SubscriptionDownloadResult> DownloadSubscriptionForUpdateAsync(this IConnectionService service, string address,
        string configurationToken, Func<CancellationToken, Task> demandMigration,
        Func<Action?, Action?, CancellationToken, Task> initiated, Task<string> fetch, CancellationToken cancellationToken = default) =>
        new SubscriptionDownloadResult(source: await fetch.WaitAsync(cancellationToken).ConfigureAwait(false));
}

/// <summary>What the service's download gave: the configuration, a profile built from it, the
/// sources' traffic, and why work was deferred when it gave nothing.</summary>
internal sealed class SubscriptionDownloadResult(string? source = null, StoredProfile? candidate = null,
    IReadOnlyList<SubscriptionSourceView>? sourceViews = null, bool explicitRefresh = false, bool capabilityChanged = false,
    DeferredWorkReason? reason = null)
{
    internal string? Source { get; } = source;
    internal StoredProfile? Candidate { get; } = candidate;
    internal IReadOnlyList<SubscriptionSourceView> SourceViews { get; } = sourceViews ?? [];
    internal bool ExplicitRefresh { get; } = explicitRefresh;
    internal bool CapabilityChanged { get; } = capabilityChanged;
    internal DeferredWorkReason? Reason { get; } = reason;
}

/// <summary>Why the service deferred work.</summary>
internal enum DeferredWorkReason
{
    ServiceTransport
}

/// <summary>How a rejected gateway request counts: delivered (settled) or incomplete (to retry).</summary>
internal enum TemporaryGatewayOutcome
{
    Delivered,
    Incomplete
}

/// <summary>A service request failed; <see cref="Retryable"/> when it may be tried again.</summary>
internal class ServiceRequestException(string message, bool retryable = false, Exception? inner = null) : Exception(message, inner)
{
    internal bool Retryable { get; } = retryable;
}

/// <summary>The service refused the request with a reason code.</summary>
internal sealed class ServiceRejectionException(string message, int reason) : ServiceRequestException(message)
{
    internal int Reason { get; } = reason;
}

/// <summary>The service refused this caller's access.</summary>
internal sealed class ServiceAccessRejectedException(string message) : ServiceRequestException(message);

/// <summary>The service could not be reached.</summary>
internal sealed class ServiceTransportException(string message, Exception? inner = null) : ServiceRequestException(message, true, inner);

/// <summary>Work is moving to the service now.</summary>
internal sealed class MigrationInProgressException(string message) : ServiceRequestException(message, true);

/// <summary>The lease the work needs is not held.</summary>
internal sealed class WorkLeaseUnavailableException(string message) : ServiceRequestException(message, true);
