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
    private bool paymentEntryEligible;
    /// <summary>The bound of one panel access read (subscription, access retention, payment entry).</summary>
    private TimeSpan accessTimeout = TimeSpan.FromSeconds(8);
    private Task<bool>? backendRefresh;
    private readonly Dictionary<string, string> selectedNodeGroups = new(StringComparer.Ordinal);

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
