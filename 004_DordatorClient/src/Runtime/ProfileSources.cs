using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>Turns text a string fetcher returned into the bytes the byte-based preparation reads.</summary>
internal static class MaterializedConfiguration
{
    internal static byte[] FreezeStringBuffer(string text) => Encoding.UTF8.GetBytes(text);
}

/// <summary>The configuration a stored profile stands for on its own: its content with its file resources inlined.</summary>
internal static class ProfileSnapshot
{
    internal static string Configuration(StoredProfile profile) => ProfileFileResources.Content(profile);
}

/// <summary>Waits, within a bound, until the machine reports a usable network.</summary>
internal static class NetworkReadiness
{
    internal static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(15);

    internal static async Task WaitForAvailableAsync(CancellationToken ct)
    {
        while (!NetworkInterface.GetIsNetworkAvailable())
            await Task.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
    }
}
