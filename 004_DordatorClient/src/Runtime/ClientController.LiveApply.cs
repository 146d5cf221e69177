using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The steps of ApplyProviderConfigurationAsync/ApplyLiveConfigurationAsync
/// (ClientController.LiveConfiguration.cs), on the service the controller reaches the core through.
/// </summary>
public sealed partial class ClientController
{
    /// <summary>Another process took the running connection's listener (connection monitor);
    /// a live apply is refused until the listener is claimed again.</summary>
    private bool ownershipLost;

    /// <summary>
    /// One time-boxed step of a live apply: its token ends when the caller cancels, the client
    /// stops or the time box runs out; TimedOut tells the last apart.
    /// </summary>
    private sealed class ProxyRecoveryCommand : IDisposable
    {
        private readonly CancellationTokenSource source;
        private readonly CancellationToken caller;

        internal ProxyRecoveryCommand(TimeSpan timeout, CancellationToken ct, CancellationToken stopping)
        {
            caller = ct;
            source = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping);
            source.CancelAfter(timeout);
        }

        internal CancellationToken Token => source.Token;

        internal bool TimedOut => source.IsCancellationRequested && !caller.IsCancellationRequested;

        public void Dispose() => source.Dispose();
    }

    private ProxyRecoveryCommand GuardProxyRecovery(TimeSpan timeout, CancellationToken ct) =>
        new(timeout, ct, stopping.Token);

    /// <summary>
    /// Reads a candidate back from the exact UTF-8 bytes the service receives staged (size and
    /// SHA-256 descriptor, strict UTF-8) and, while the scope carries the running configuration,
    /// checks that those bytes replace it only in provider payloads, the one change the service
    /// applies in place; a candidate it would refuse fails before the running core is touched.
    /// Nothing is stored here: the caller commits the refreshed provider materials
    /// (PublishProviderCacheAsync), and the active configuration changes once the service confirms.
    /// </summary>
    private static async Task ReplaceConfigurationFromLiveBytesAsync(NodeSourceScope scope, byte[] bytes, CancellationToken ct)
    {
        using MemoryStream stream = new(bytes, writable: false);
        string read = await ConfigurationTransfer.ReadAsync(
            stream, new ConfigurationDescriptor(bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))), ct);
        if (!string.IsNullOrEmpty(scope.Configuration))
            CoreConfigurationPolicy.ValidateProviderPayloadChange(JsonNode.Parse(scope.Configuration)!.AsObject(), read);
    }

    /// <summary>The geo plan takes the configuration pair the core confirmed.</summary>
    private void ApplyGeoUpdate((string Configuration, string BaseConfiguration)? geoUpdate)
    {
        if (geoUpdate is { } update) activeGeoPlan?.CommitProviderPayloadUpdate(update);
    }

    /// <summary>The configuration and runtime revision the service confirmed become the active
    /// ones (as ReloadConfigurationAsync records them).</summary>
    private void ApplyConfigurationCaches(string candidate, ServiceReply confirmation)
    {
        activeConfiguration = candidate;
        runtimeRevision = confirmation.RuntimeRevision;
        if (Snapshot.DnsListenerIssue != confirmation.DnsListenerIssue)
            Set(Snapshot with { DnsListenerIssue = confirmation.DnsListenerIssue }, true);
    }
}
