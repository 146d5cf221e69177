using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Revisions of what the core runs: the profiles, the core's inputs among the settings and the
/// rewrite settings, then the interfaces, port and account a runtime is started for. The system
/// proxy is no input of the core: the client sets it (SystemProxyManager), so it changes no revision.
/// </summary>
internal static class RuntimeCoreState
{
    /// <summary>The revision of the configuration that <paramref name="profiles"/> and the settings make.</summary>
    internal static string RevisionFor(IReadOnlyList<StoredProfile> profiles, ClientSettings settings, RewriteSettings rewrite) =>
        Hash([
            .. profiles.Select(profile => profile.Id + "@" + profile.UpdatedAt.ToUnixTimeMilliseconds()),
            JsonSerializer.Serialize(CoreInputs(settings)),
            JsonSerializer.Serialize(rewrite with { ClearCache = false })
        ]);

    /// <summary>The revision of a runtime started from <paramref name="baseRevision"/> with these inputs.</summary>
    internal static string ConfigurationRevision(string baseRevision, ClientSettings settings, bool tunCapture,
        SystemNetworkInterfaces interfaces, int mixedPort, string account) =>
        Hash([baseRevision, JsonSerializer.Serialize(CoreInputs(settings)), tunCapture ? "tun" : "",
            interfaces.Fingerprint, mixedPort.ToString(System.Globalization.CultureInfo.InvariantCulture), account]);

    /// <summary>
    /// Whether the system proxy flag belongs to the core's live state. It does not: the proxy is the
    /// user's Windows setting, which the client points at the core.
    /// </summary>
    internal static bool SystemProxyIsLive(ClientSettings settings) => false;

    /// <summary>What a live system proxy adds to a runtime's revision: nothing, as SystemProxyIsLive says.</summary>
    internal static string SystemProxyLiveSuffix(bool enabled, int mixedPort, string secret, string? geoRevision) => "";

    private static ClientSettings CoreInputs(ClientSettings settings) => settings with
    {
        SystemProxyEnabled = false, StartAtLogin = false, CloseToTray = false, AutoReconnect = false,
        RestoreConnectionOnLaunch = false, FolderSyncPath = "", FolderSyncAutomatic = false,
        FolderSyncIncludesSettings = false
    };

    private static string Hash(IEnumerable<string> parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)))).ToLowerInvariant();
}
