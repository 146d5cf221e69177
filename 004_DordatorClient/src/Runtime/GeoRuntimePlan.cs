/*
 * Holds a runtime configuration, the base configuration it came from and the geo resources leased
 * for it, and produces checked updates to that pair. CreateAsync parses the configuration,
 * acquires resources from the store, writes the local Mmdb format into the configuration and keeps
 * only the custom resources the configuration requires. Default builds a plan without a lease and
 * rejects configurations that need the database file. The Prepare methods return candidate pairs
 * without changing state, and CommitProviderPayloadUpdate applies one. Disposing the plan disposes
 * the lease when there is one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

internal sealed class GeoRuntimePlan(
    GeoResourceLease? lease,
    string configuration,
    string baseConfiguration,
    IReadOnlyList<GeoResourceInput> resources) : IDisposable
{
    private GeoResourceLease? _lease = lease;
    private string _configuration = configuration;
    private string _baseConfiguration = baseConfiguration;
    private readonly IReadOnlyList<GeoResourceInput> _resources = resources;

    internal string Configuration
    {
        get => _configuration;
        private set => _configuration = value;
    }

    internal string BaseConfiguration
    {
        get => _baseConfiguration;
        private set => _baseConfiguration = value;
    }

    internal IReadOnlyList<GeoResourceInput> Resources => _resources;

    /// <summary>
    /// Without a lease there are no warnings.
    /// </summary>
    internal IReadOnlyList<string> Warnings => _lease?.Warnings ?? [];

    /// <summary>
    /// Without a lease the value is the lowercase hex SHA-256 of the UTF-8 default seed, so every
    /// lease-free plan reports the same fingerprint.
    /// </summary>
    internal string Fingerprint => _lease?.Fingerprint
                                   ?? Convert.ToHexStringLower(
                                       SHA256.HashData(Encoding.UTF8.GetBytes(
                                           CoreConfigurationPolicy.DefaultGeoFingerprintSeed)));

    /// <summary>
    /// Selections whose file name is not in the configuration's required geo data are skipped, so
    /// an empty or unrelated selection list yields true. The first required selection whose hash
    /// differs, ignoring case, yields false.
    /// </summary>
    internal bool MatchesDefaultContents(IEnumerable<GeoResourceSelection> selections)
    {
        using var defaultHashes = typeof(GeoRuntimePlan).Assembly
                                      .GetManifestResourceStream(CoreConfigurationPolicy.DefaultGeoHashesResource)
                                  ?? throw new InvalidDataException(L10n.GeoDefaultManifestUnavailable);
        var defaults = JsonSerializer.Deserialize<Dictionary<string, string>>(defaultHashes)
                       ?? throw new InvalidDataException(L10n.GeoDefaultManifestInvalid);
        var currentGeoData = CoreConfigurationPolicy.RequiredGeoData(
            JsonNode.Parse(Configuration)!.AsObject());
        foreach (var selected in selections)
        {
            var descriptor = new GeoResourceDescriptor(
                selected.Kind, selected.Format, selected.Size, selected.Sha256);
            var name = GeoResourceTransfer.FileName(descriptor);
            if (!currentGeoData.Contains(name, StringComparer.Ordinal))
                continue;
            // The current hash comes from a leased resource with the same file name and falls back
            // to the embedded default manifest. If neither has the name, currentHash is null and
            // the comparison fails. SingleOrDefault throws if two resources share a file name.
            var currentHash = Resources.SingleOrDefault(r =>
                                  GeoResourceTransfer.FileName(r.Descriptor) == name)?.Descriptor.Sha256
                              ?? defaults.GetValueOrDefault(name);
            if (!selected.Sha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    internal (string Configuration, string BaseConfiguration) PrepareProviderPayloadUpdate(
        string current, string candidate)
    {
        // Rejects a caller whose copy of the runtime configuration is stale.
        if (Configuration != current)
            throw new InvalidDataException(L10n.RuntimeConfigChanged);
        // The validated result is read as a JSON object keyed by the two provider keys. Its
        // payloads are copied into a clone of the base, leaving baseObject untouched for the check
        // below.
        var exported = CoreConfigurationPolicy.ValidateProviderPayloadChange(
            JsonNode.Parse(Configuration)!.AsObject(), candidate);
        var baseObject = JsonNode.Parse(BaseConfiguration)!.AsObject();
        var mergedBase = baseObject.DeepClone().AsObject();
        foreach (var provider in new[]
                 {
                     ConfigurationPaths.CustomProxiesKey,
                     ConfigurationPaths.CustomProxyProvidersKey
                 })
        {
            if (exported[provider] is not JsonObject categories) continue;
            // Each category's payload replaces the payload of the same-named entry in the base
            // clone. If the base lacks that provider or category, indexing the null node throws
            // NullReferenceException.
            foreach (var (name, node) in categories)
                mergedBase[provider]![name]![ConfigurationPaths.PayloadKey] =
                    node![ConfigurationPaths.PayloadKey]!.DeepClone();
        }

        // Applies the same provider-payload validation to the merged base against the original
        // base. The result is discarded, so this call only acts as a check that may throw.
        CoreConfigurationPolicy.ValidateProviderPayloadChange(
            baseObject, mergedBase.ToJsonString());
        return (candidate, mergedBase.ToJsonString());
    }

    internal (string Configuration, string BaseConfiguration)? PrepareSubscriptionUpdate(
        string candidateBase)
    {
        // Both bases must validate before routing is copied into a freshly parsed runtime object.
        // A null result means the copy was declined, and the stored strings change only if the
        // pair is committed.
        var base1 = CoreConfigurationPolicy.Validate(BaseConfiguration);
        var base2 = CoreConfigurationPolicy.Validate(candidateBase);
        var runtime = JsonNode.Parse(Configuration)!.AsObject();
        return CoreConfigurationPolicy.TryCopyRoutingUpdate(base1, base2, runtime)
            ? (runtime.ToJsonString(), candidateBase)
            : null;
    }

    /// <summary>
    /// Accepts a pair from either Prepare method and does not recheck that Configuration is
    /// unchanged since it was prepared.
    /// </summary>
    internal void CommitProviderPayloadUpdate((string Configuration, string BaseConfiguration) update)
    {
        Configuration = update.Configuration;
        BaseConfiguration = update.BaseConfiguration;
    }

    internal void Rewind()
    {
        // Resets each content stream to its start so the resources can be read again; each stream
        // must support seeking.
        foreach (var resource in Resources)
            resource.Content.Position = 0;
    }

    public void Dispose() => _lease?.Dispose();

    internal static GeoRuntimePlan Default(string configuration)
    {
        var parsed = JsonNode.Parse(configuration)?.AsObject()
                     ?? throw new InvalidDataException(L10n.RuntimeInvalidJson);
        // A lease-free plan has no resources, so a configuration requiring the database file
        // cannot be served.
        if (CoreConfigurationPolicy.RequiredGeoData(parsed)
            .Contains(GeoResourceTransfer.Database.FileName, StringComparer.Ordinal))
            throw new InvalidDataException(L10n.GeoResourceUnavailable);
        return new GeoRuntimePlan(null, configuration, configuration,
            Array.Empty<GeoResourceInput>());
    }

    internal static async Task<GeoRuntimePlan> CreateAsync(
        GeoResourceStore store, string configuration, string? revision,
        GeoResourceChange proposed, CancellationToken ct,
        GeoResourceSources? defaultSources = null)
    {
        var json = JsonNode.Parse(configuration)?.AsObject()
                   ?? throw new InvalidDataException(L10n.RuntimeInvalidJson);
        var requiredGeoData = CoreConfigurationPolicy.RequiredGeoData(json);
        // A missing key means false; a value that is not a boolean makes GetValue throw.
        var requireDefaults = json[ConfigurationPaths.GeoUpdateDefaultSchemaKey]?.GetValue<bool>() ?? false;
        var resources = await store.AcquireAsync(
            revision, requiredGeoData.Contains(GeoResourceTransfer.Database.FileName,
                StringComparer.Ordinal),
            proposed, ct, requireDefaults, defaultSources);
        try
        {
            // The first local Mmdb selection sets the schema flag, true only for the GeoIp2
            // format. Without one, the flag stays as read, and the required set below is
            // recomputed from the possibly edited JSON.
            var format = resources.Selections.FirstOrDefault(selection =>
                selection.Kind == GeoResourceKind.Mmdb && selection.Origin == GeoResourceOrigin.Local);
            if (format is not null)
                json[ConfigurationPaths.GeoUpdateDefaultSchemaKey] =
                    format.Format == GeoResourceFormatKind.GeoIp2Mmdb;
            var required = CoreConfigurationPolicy.RequiredGeoData(json)
                .ToHashSet(StringComparer.Ordinal);
            var custom = resources.CustomResources
                .Where(r => required.Contains(GeoResourceTransfer.FileName(r.Descriptor)))
                .ToArray();
            if (required.Contains(GeoResourceTransfer.Database.FileName))
            {
                // Only a kept custom resource of kind Dat satisfies a required database file.
                var hasCompatibleDatabase = custom.Any(resource =>
                    resource.Descriptor.Kind == GeoResourceKind.Dat);
                if (!hasCompatibleDatabase)
                    throw new InvalidDataException(L10n.GeoResourceUnavailable);
            }
            // Configuration receives the edited JSON, while BaseConfiguration keeps the caller's
            // original string.
            return new GeoRuntimePlan(resources,
                json.ToJsonString(), configuration, custom);
        }
        catch
        {
            // Any failure, including the checks above, disposes the acquired resources before
            // rethrowing. On success the plan owns them.
            resources.Dispose();
            throw;
        }
    }
}
