using System;

namespace Dordator.Client.Runtime;

internal interface IConnectionEnvironment : IDisposable
{
    /// <summary>
    /// Handlers may run on whatever thread raises the change; subscribe before calling Start.
    /// </summary>
    event Action<ConnectionEnvironmentEvent> Changed;

    void Start();

    /// <summary>Waits before a recovery step; a test environment can shorten the wait.</summary>
    Task DelayAsync(TimeSpan delay, CancellationToken ct);
}
