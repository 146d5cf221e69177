/*
 * Works out which geo data download sources apply, drawing on a configuration object, an optional
 * override text and built-in defaults, and checks configured addresses before use. Resolve copies
 * the configuration's geo section and overlays the overrides by key. It then runs the merged
 * object back through Parse, so every configured entry passes the same checks, and appends a
 * fallback default for each key still absent. Select narrows that list by mode and ASN need, and
 * ValidateSelected or EnsureNoLocalConflicts check the chosen list. Policy and ValidateInterval
 * separately decide whether updates run and how often.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// One download source, whose Kind and Format must be the pair that TypeOf gives for its Key;
/// Validate enforces this.
/// </summary>
internal sealed record GeoResourceSource(string Key, GeoResourceKind Kind, GeoResourceFormatKind Format, Uri Address)
{
    internal bool IsFallback { get; init; }

    /// <summary>
    /// Picks the local file name from Kind first. Only a Geoip source falls through to Format:
    /// V2Ray gives the Default name and Database gives the Database name.
    /// </summary>
    internal string FileName => Kind switch
    {
        GeoResourceKind.Country => GeoFileNames.Country,
        GeoResourceKind.Asn => GeoFileNames.Asn,
        _ when Format is GeoResourceFormatKind.V2Ray => GeoFileNames.Default,
        _ => GeoFileNames.Database,
    };

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 absolute URI, so a stored selection can be matched
    /// against an address without keeping the address itself.
    /// </summary>
    internal string UrlSha256 => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Address.AbsoluteUri)));

    /// <summary>
    /// Shows only the key, leaving the address out of the text form.
    /// </summary>
    public override string ToString() => "GeoResourceSource { Key = " + Key + " }";
}

internal sealed class GeoResourceSources
{
    /// <summary>
    /// Keys absent from the merged configuration get these addresses in Resolve, marked IsFallback;
    /// they do not pass through Parse or Validate.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [GeoResourceKeys.Country] = "https://cdn.jsdelivr.net/gh/Loyalsoldier/geoip@release/Country.mmdb",
        [GeoResourceKeys.Default] = "https://cdn.jsdelivr.net/gh/Loyalsoldier/v2ray-rules-dat@release/geoip.dat",
        [GeoResourceKeys.Country2] = "https://cdn.jsdelivr.net/gh/Loyalsoldier/geoip@release/Country.mmdb",
        [GeoResourceKeys.Asn] = "https://cdn.jsdelivr.net/gh/Loyalsoldier/geoip@release/GeoLite2-ASN.mmdb",
    };

    private readonly IReadOnlyList<GeoResourceSource> sources;

    private GeoResourceSources(IEnumerable<GeoResourceSource> sources) => this.sources = Array.AsReadOnly([.. sources]);

    /// <summary>
    /// Writes the key-to-address map back as JSON, using each source's absolute URI.
    /// </summary>
    internal System.Text.Json.Nodes.JsonObject ConfigurationMapping() => new(sources.Select(s =>
        new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(s.Key, System.Text.Json.Nodes.JsonValue.Create(s.Address.AbsoluteUri))));

    /// <summary>
    /// A stored selection still matches only if some source agrees on key, URL hash, kind and
    /// format, so changing a key's address invalidates it.
    /// </summary>
    internal bool Matches(GeoResourceSelection selection) => sources.Any(s =>
        s.Key == selection.SourceKey && s.UrlSha256 == selection.SourceUrlSha256 && s.Kind == selection.Kind && s.Format == selection.Format);

    /// <summary>
    /// Null means no interval and is accepted. Zero, negatives and intervals whose end would pass
    /// the largest DateTimeOffset all surface as the generic InvalidDataException.
    /// </summary>
    internal static void ValidateInterval(int? hours)
    {
        if (hours is not null)
        {
            try
            {
                if (hours <= 0)
                    throw new ArgumentOutOfRangeException(nameof(hours));
                // This also covers configurations with an out-of-range Hours value.
                DateTimeOffset.UtcNow.Add(TimeSpan.FromHours(hours.Value));
            }
            catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
            {
                throw new InvalidDataException(Invalid().Message);
            }
        }
    }

    /// <summary>
    /// Client settings win over the configuration. If both are absent, auto update is off and the
    /// interval is 24 hours. For example, with no settings and a configuration of {"hours":6}, the
    /// result is disabled with six hours.
    /// </summary>
    internal static (bool Enabled, TimeSpan Interval) Policy(System.Text.Json.Nodes.JsonObject configuration, ClientSettings settings)
    {
        // A present autoUpdate that is not a JSON Boolean is an error rather than being treated as
        // false.
        var enabled = settings.GeoAutoUpdate is { } selected ? selected
            : configuration.TryGetPropertyValue("autoUpdate", out var node) ? node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out bool automatic) ? automatic : throw new InvalidDataException("GeoResources.AutoUpdate must be Boolean.") : false;
        var hours = settings.GeoUpdateInterval ?? (configuration.TryGetPropertyValue("hours", out var interval) ? interval is System.Text.Json.Nodes.JsonValue number && number.TryGetValue(out int periodic) ? periodic : throw new InvalidDataException("GeoResources.Hours must be Int32.") : 24);
        ValidateInterval(hours);
        return (enabled, TimeSpan.FromHours(hours));
    }

    /// <summary>
    /// Null text is an error, but blank text means no overrides and yields an empty set.
    /// </summary>
    internal static GeoResourceSources Parse(string? text)
    {
        if (text is null) throw Invalid();
        if (string.IsNullOrWhiteSpace(text)) return new([]);
        try
        {
            var root = ProfileRepository.Parse(text);
            var result = new List<GeoResourceSource>();
            foreach (var (key, node) in root)
            {
                // Rejects non-string or blank values, and addresses holding whitespace, control
                // characters or backslashes, before URI parsing can normalise them.
                if (node is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue(out string? raw) ||
                    string.IsNullOrWhiteSpace(raw) || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\') ||
                    !Uri.TryCreate(raw, UriKind.Absolute, out var parsed))
                    throw Invalid();
                // An unknown key throws here, and the catch below turns that into the generic
                // error.
                var (kind, format) = TypeOf(key);
                // A fragment is removed rather than rejected, so Validate's AllowedAddress check,
                // which forbids fragments, still passes.
                if (parsed.Fragment.Length > 0)
                    parsed = new UriBuilder(parsed) { Fragment = "" }.Uri;
                var source = new GeoResourceSource(key, kind, format, parsed) { IsFallback = false };
                Validate(source);
                result.Add(source);
            }
            return new(result);
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            // Folds JSON, URI and validation failures into one message, so a caller sees the same
            // error whatever was wrong.
            throw Invalid();
        }
    }

    internal static GeoResourceSources Resolve(System.Text.Json.Nodes.JsonObject? configuration, string? overrides)
    {
        // A GeoResources property that is present but not an object is invalid; a missing one
        // starts from an empty object.
        var values = configuration?.TryGetPropertyValue(GeoResourceKeys.GeoResources, out var child) == true
            ? child as System.Text.Json.Nodes.JsonObject ?? throw Invalid()
            : new System.Text.Json.Nodes.JsonObject();
        // Cloning keeps the caller's configuration unchanged while overrides are written in.
        values = (System.Text.Json.Nodes.JsonObject)values.DeepClone();
        foreach (var selected in Parse(overrides).sources)
            values[selected.Key] = selected.Address.AbsoluteUri;
        // Reparsing the merged object validates configured and override entries alike.
        var result = Parse(values.ToJsonString()).sources.ToList();
        // A configured key suppresses its default, so only missing keys gain a fallback.
        foreach (var (key, address) in Defaults)
            if (!values.ContainsKey(key)) { var (kind, format) = TypeOf(key); result.Add(new(key, kind, format, new(address)) { IsFallback = true }); }
        return new(result);
    }

    /// <summary>
    /// A fallback ASN source is kept only when needsAsn is set, while a configured one is always
    /// kept. Geoip keeps only the format for the mode. With all defaults, geoDataMode true and
    /// needsAsn false, this leaves the Country entry (Geoip, Database) and the Country2 entry
    /// (Country kind), ordered by Kind.
    /// </summary>
    internal IReadOnlyList<GeoResourceSource> Select(bool geoDataMode, bool needsAsn = false) =>
        Array.AsReadOnly([.. sources
            .Where(s => s.Kind != GeoResourceKind.Asn || needsAsn || !s.IsFallback)
            .Where(s => s.Kind is not GeoResourceKind.Geoip || s.Format == (geoDataMode ? GeoResourceFormatKind.Database : GeoResourceFormatKind.V2Ray))
            .OrderBy(s => s.Kind)]);

    /// <summary>
    /// Unreadable local metadata blocks the check outright. Otherwise any local selection sharing a
    /// kind with the chosen sources is a conflict.
    /// </summary>
    internal static void EnsureNoLocalConflicts(GeoResourceSnapshot snapshot, IReadOnlyList<GeoResourceSource> selected)
    {
        ValidateSelected(selected);
        if (snapshot.MetadataInvalid)
            throw new InvalidDataException("Local Geo selection metadata could not be read.");
        if (snapshot.Selections.Any(s => s.Origin == GeoResourceOrigin.Local &&
                selected.Any(source => source.Kind == s.Kind)))
            throw new InvalidDataException("Configured Geo sources conflict with a local Geo selection.");
    }

    internal static void ValidateSelected(IReadOnlyList<GeoResourceSource> selected)
    {
        ArgumentNullException.ThrowIfNull(selected, nameof(selected));
        // Because TypeOf yields only the Geoip, Country and Asn kinds, one to three entries with
        // distinct kinds means at most one source per kind.
        if (selected.Count is < 1 or > 3 || selected.Select(s => s.Kind).Distinct().Count() != selected.Count)
            throw new InvalidDataException("Resolved Geo sources must contain each supported kind once.");
        foreach (var source in selected)
            Validate(source);
    }

    internal static void Validate(GeoResourceSource source)
    {
        var expected = TypeOf(source.Key);
        if (expected.Kind != source.Kind || expected.Format != source.Format || !AllowedAddress(source.Address))
            throw Invalid();
    }

    /// <summary>
    /// Allows only absolute http or https URIs with a host, no user info and no fragment.
    /// </summary>
    internal static bool AllowedAddress(Uri uri) => uri.IsAbsoluteUri && uri.Scheme is "http" or "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;

    /// <summary>
    /// Maps each known key to its fixed kind and format pair; any other key is invalid.
    /// </summary>
    internal static (GeoResourceKind Kind, GeoResourceFormatKind Format) TypeOf(string key) => key switch
    {
        GeoResourceKeys.Country => (GeoResourceKind.Geoip, GeoResourceFormatKind.Database),
        GeoResourceKeys.Default => (GeoResourceKind.Geoip, GeoResourceFormatKind.V2Ray),
        GeoResourceKeys.Country2 => (GeoResourceKind.Country, GeoResourceFormatKind.Database),
        GeoResourceKeys.Asn => (GeoResourceKind.Asn, GeoResourceFormatKind.Database),
        _ => throw Invalid(),
    };

    /// <summary>
    /// A fresh exception with one shared message, used wherever geo source configuration is
    /// rejected.
    /// </summary>
    private static InvalidDataException Invalid() => new("Geo resource URL configuration is invalid.");
}
