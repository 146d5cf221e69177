using System.Net;
using System.Net.Http;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Whether TUN can be used: the TUN service the core's adapter lives in, read through
/// AdaptiveConnectionService, and the subscription's entitlement to TUN.
/// </summary>
internal static class TunCapabilityDetector
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Whether the subscription entitles this client to TUN. Stand-in for the entitlement check:
    /// the project holds no source of that entitlement, so it never passes; the settings page
    /// shows TUN as locked.
    /// </summary>
    internal static bool HasSubscriptionAuthority() => false;

    /// <summary>A passive request to <paramref name="url"/> that goes around any system proxy.</summary>
    internal static async Task BreakThroughProxyAsync(string url, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var handler = new SocketsHttpHandler { UseProxy = false };
        using var client = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(5) };
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    /// <summary>True when the TUN service that holds the core's adapter is gone or stopped.</summary>
    internal static bool TunDestroyed(int mixedPort) =>
        ReadState() is TunServiceState.Missing or TunServiceState.Stopped;

    /// <summary>Waits up to <paramref name="timeout"/> for the TUN service to run again.</summary>
    internal static bool Recover(TimeSpan timeout, int mixedPort) => WaitRunning(timeout);

    /// <summary>Waits up to <paramref name="timeout"/> for TUN to be ready: its service runs.</summary>
    internal static bool WaitPrepared(TimeSpan timeout, int mixedPort) => WaitRunning(timeout);

    private static bool WaitRunning(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (ReadState() == TunServiceState.Running) return true;
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(PollInterval);
        }
    }

    private static TunServiceState ReadState()
    {
        using var service = new AdaptiveConnectionService(string.Empty);
        return service.ReadTunService().State;
    }
}
