using System.Security.Cryptography;
using System.Text;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>Names a connection's runtime goes by: secrets, scope tickets, state and health files.</summary>
internal static class BridgeNames
{
    /// <summary>The address whose answer shows that traffic gets through (the default latency test URL).</summary>
    internal const string HealthCheckUrl = ClientSettings.DefaultTestUrl;
    internal static string HealthCheckHost => new Uri(HealthCheckUrl).Host;
    internal static int HealthCheckPort => new Uri(HealthCheckUrl).Port;

    /// <summary>A fresh secret for a runtime: 128 random bits as hex.</summary>
    internal static string RandomSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// The ticket that binds a runtime's scope to whom it runs for: the profile, whether this client
    /// owns the connection, the account and guest state, and the runtime's secret.
    /// </summary>
    internal static string RuntimeScopeTicket(string profileId, bool ownsConnection, string accountIdentity,
        bool isGuest, string secret) =>
        Hash(profileId, ownsConnection ? "1" : "0", accountIdentity, isGuest ? "1" : "0", secret);

    /// <summary>The state file of the runtime with <paramref name="secret"/>.</summary>
    internal static string State(string secret) =>
        Path.Combine(TrustedRuntimeDirectory.Root, "state-" + Hash(secret)[..16] + ".json");

    /// <summary>The health file of the runtime in <paramref name="scope"/>.</summary>
    internal static string AppHealth(string scope) =>
        Path.Combine(TrustedRuntimeDirectory.Root, "health-" + Hash(scope)[..16]);

    /// <summary>Whether the runtime runs in this session's foreground: a client outside the service always does.</summary>
    internal static bool BridgeForeground() => Environment.UserInteractive;

    private static string Hash(params string[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)))).ToLowerInvariant();
}
