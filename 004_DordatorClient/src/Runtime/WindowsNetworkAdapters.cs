using System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

/// <summary>Reads of the machine's network adapters.</summary>
internal static class WindowsNetworkAdapters
{
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(250);
    private const int MaximumPolls = 20;

    /// <summary>
    /// The active, non-loopback adapters once they stop changing: two reads a short while apart
    /// agree (at most about five seconds of reads).
    /// </summary>
    internal static SystemNetworkInterfaces PollQuietInterface(CancellationToken ct)
    {
        var previous = Read();
        for (var poll = 0; poll < MaximumPolls; poll++)
        {
            ct.WaitHandle.WaitOne(Settle);
            ct.ThrowIfCancellationRequested();
            var current = Read();
            if (current.Fingerprint == previous.Fingerprint) return current;
            previous = current;
        }
        return previous;
    }

    private static SystemNetworkInterfaces Read() =>
        new(NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => adapter.Id)
            .Order(StringComparer.Ordinal)
            .ToArray());
}
