/*
 * Runs a network operation only once NetworkReadiness reports availability. The readiness wait and
 * the operation share one deadline of NetworkReadiness.MaximumWait, linked to the caller's token.
 * A readiness timeout and HTTP failures become localized provider-failed errors, except when the
 * caller cancelled.
 */
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// Start a network operation only when the network path is currently available.
    /// </summary>
    private static async Task<T> StartWhenReadyAsync<T>(Func<CancellationToken, Task<T>> start,
        CancellationToken parentCancellation)
    {
        // An already-cancelled caller fails before any waiting starts.
        parentCancellation.ThrowIfCancellationRequested();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(parentCancellation);
        deadline.CancelAfter(NetworkReadiness.MaximumWait);
        try
        {
            await NetworkReadiness.WaitForAvailableAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // A caller's cancellation propagates unchanged. Only the readiness deadline expiring
            // becomes a data error.
            if (parentCancellation.IsCancellationRequested) throw;
            throw new InvalidDataException(L.T("error.network.rule_provider_failed"), ex);
        }

        // This catches a caller cancellation that arrives just as readiness completes.
        parentCancellation.ThrowIfCancellationRequested();
        try
        {
            // The operation gets the remaining time on the same deadline, so the readiness wait
            // shortens its budget.
            return await start(deadline.Token).ConfigureAwait(false);
        }
        catch (HttpIOException ex) when (!parentCancellation.IsCancellationRequested)
        {
            // HTTP I/O failures are reported as source failures without the timeout flag, unless
            // the caller has cancelled.
            throw ConnectionRecoveryPolicy.SourceFailure(L.T("error.network.rule_provider_failed"), ex, false);
        }
        catch (HttpRequestException ex) when (!parentCancellation.IsCancellationRequested)
        {
            throw ConnectionRecoveryPolicy.SourceFailure(L.T("error.network.rule_provider_failed"), ex, false);
        }
    }
}
