using System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

/// <summary>The virtual (TUN) network adapters present on this machine.</summary>
internal static class VirtualAdapterStatus
{
    /// <summary>The names of the tunnel adapters; none when the adapters cannot be listed.</summary>
    internal static string[] Names()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                    || adapter.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase))
                .Select(adapter => adapter.Name)
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }
}
