using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

internal static partial class SettingsChangePolicy
{
    /// <summary>True when a connection made with either value would be the same.</summary>
    internal static bool SameCoreInputs(ClientSettings a, ClientSettings b) =>
        ConnectionSettings(a) == ConnectionSettings(b);

    /// <summary>
    /// True when the change needs the core restarted. The system proxy toggle alone does not: it
    /// is applied in place while connected.
    /// </summary>
    internal static bool RequiresReconnect(ClientSettings previous, ClientSettings next) =>
        !SameCoreInputs(previous with { SystemProxyEnabled = next.SystemProxyEnabled }, next);

    /// <summary>True when the reconnect or launch-resume choice changed.</summary>
    internal static bool ChangesRecovery(ClientSettings previous, ClientSettings next) =>
        previous.AutoReconnect != next.AutoReconnect ||
        previous.RestoreConnectionOnLaunch != next.RestoreConnectionOnLaunch;

    /// <summary>A revision of the profile and the settings that reach the core.</summary>
    internal static string CoreRevision(StoredProfile? profile, ClientSettings settings) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new object?[] { profile?.Id, profile?.Content, ConnectionSettings(settings) }))));
}
