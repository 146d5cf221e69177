/*
 * Removes the no-resolve key from a JSON configuration's top-level rules and from each provider's
 * override and rule list. It also defines the detection core contract and a factory that builds
 * cores under one absolute directory. Default interface members send route starts to the
 * provider-less start and reject the resource-taking overload.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

internal static class NodeAddressPreference
{
    /// <summary>
    /// Top-level rules are cleared first, so they are stripped even when no providers object
    /// exists.
    /// </summary>
    internal static void Apply(JsonObject configuration, bool enabled)
    {
        Clear(configuration[ClientRuntimeFileNames.Rules]);
        if (configuration[ClientRuntimeFileNames.Providers] is not JsonObject providers)
        {
            return;
        }

        foreach (var provider in providers.Select(pair => pair.Value).OfType<JsonObject>())
        {
            if (provider[ClientRuntimeFileNames.Override] is JsonObject @override)
            {
                @override.Remove(ClientRuntimeFileNames.NoResolve);
            }

            Clear(provider[ClientRuntimeFileNames.ProviderRules]);
        }
    }

    /// <summary>
    /// Null or non-array input is a no-op, and only object entries lose the key.
    /// </summary>
    internal static void Clear(JsonNode? value)
    {
        if (value is not JsonArray rules)
        {
            return;
        }

        foreach (var rule in rules.OfType<JsonObject>())
        {
            rule.Remove(ClientRuntimeFileNames.NoResolve);
        }
    }
}

internal interface INodeDetectionCore : IAsyncDisposable
{
    int ProxyPort { get; }

    bool NeedsCleanup { get; }

    Task StartAsync(JsonObject preparedConfiguration, string nodeName, string? provider, CancellationToken ct);

    Task StopAsync(CancellationToken ct);

    Task StartRouteAsync(JsonObject configuration, string route, CancellationToken ct)
        => StartAsync(configuration, route, null, ct);

    /// <summary>
    /// Implementations that do not override this overload throw here.
    /// </summary>
    Task StartAsync(JsonObject preparedConfiguration, string nodeName, string? provider, IReadOnlyList<GeoResourceInput> resources, CancellationToken ct)
        => throw new NotSupportedException(ClientResources.DetectionDatabaseIsNotPrepared);
}

internal sealed class NodeDetectionCoreFactory(string directory) : INodeDetectionCoreFactory
{
    /// <summary>
    /// Resolved once, so every created core gets the same absolute path even if the working
    /// directory later changes.
    /// </summary>
    private readonly string directory = Path.GetFullPath(directory);

    public INodeDetectionCore Create(Guid runId) => new NodeDetectionCore(directory, runId, null);
}
