using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Dordator.Shared;

/// <summary>The controlled local action that Service and Core may perform.</summary>
public readonly struct ServiceAction : IEquatable<ServiceAction>
{
    /// <summary>Gets the wire value that names one explicitly handled local action.</summary>
    public string Name { get; }

    /// <summary>Gets the one action that starts an already configured Core.</summary>
    public static ServiceAction Run { get; } = Create("Run");

    /// <summary>Gets the one action that stops the Core process owned by the current Service session.</summary>
    public static ServiceAction Stop { get; } = Create("Stop");

    /// <summary>Gets the one action that asks Mihomo for runtime data through the Dordator-managed controller.</summary>
    public static ServiceAction MihomoGet { get; } = Create("MihomoGet");

    /// <summary>Gets the one action that asks Mihomo to request refreshed proxy-group subscription lists.</summary>
    public static ServiceAction MihomoList { get; } = Create("MihomoList");

    /// <summary>Gets the one action that asks Mihomo to request refreshed inline or file-backed rule-provider lists.</summary>
    public static ServiceAction MihomoListProviders { get; } = Create("MihomoListProviders");

    /// <summary>Gets the one action that applies a typed temporary routing configuration when Core accepts it.</summary>
    public static ServiceAction SetRewrite { get; } = Create("SetRewrite");

    /// <summary>Gets the one action that restores the active configuration from the dedicated live catalog.</summary>
    public static ServiceAction ClearRewrite { get; } = Create("ClearRewrite");

    /// <summary>Gets the one action that measures a Protocol Trial candidate in an isolated core.</summary>
    public static ServiceAction ProbeCandidate { get; } = Create("ProbeCandidate");

    /// <summary>Gets the one action that cancels an in-flight Protocol Trial candidate probe.</summary>
    public static ServiceAction CancelProbeCandidate { get; } = Create("CancelProbeCandidate");

    /// <summary>Gets the one action that asks Service to install and start its Windows installation.</summary>
    public static ServiceAction InstallService { get; } = Create("InstallService");

    /// <summary>Gets the one action that asks the currently running core to exit.</summary>
    public static ServiceAction Shutdown { get; } = Create("Shutdown");

    /// <summary>Initializes a caller-defined local action without granting Service permission to act.</summary>
    public ServiceAction(string name)
    {
        // The name is stored as given, with no check for null, empty or an unknown value.
        // Constructing an action grants nothing, so whatever consumes requests has to compare
        // against the predefined static actions to decide what is allowed.
        Name = name;
    }

    /// <inheritdoc />
    public bool Equals(ServiceAction other)
    {
        // Comparison is ordinal and case-sensitive, so a wire value of "run" does not match Run.
        // Any client must send the exact casing of the predefined names. Two actions whose names
        // are both null compare equal, which includes default(ServiceAction).
        return string.Equals(Name, other.Name, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash uses the same ordinal comparer as Equals. Values that compare equal therefore
        // hash alike, so dictionaries and sets keyed by action agree with equality. Changing one
        // comparer without the other breaks lookups.
        return StringComparer.Ordinal.GetHashCode(Name);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // This returns the raw wire value, so logging or formatting an action shows exactly the
        // string that was compared. For default(ServiceAction) the result is null.
        return Name;
    }

    /// <summary>
    /// All predefined actions are built through this helper and are stored once in get-only static
    /// properties. Each access returns the same value, and equality rests on Name alone, so a
    /// deserialized action with a matching string equals the predefined one.
    /// </summary>
    private static ServiceAction Create(string name)
    {
        // This has the same effect as the public constructor. Keeping one path means any later
        // normalization of predefined names happens in one place.
        return new ServiceAction(name);
    }
}

/// <summary>A request accepted by the Service named pipe.</summary>
public sealed record ServiceRequest(
    ServiceAction Action,
    string? Configuration = null,
    string? Path = null,
    string? Body = null,
    RewriteRoute? Rewrite = null,
    string? ProbeId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<GeoResourceDescriptor>? GeoResources = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExpectedRuntimeRevision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ControllerPort = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ConfigurationDescriptor? ConfigurationBody = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool AcceptRawJsonResponse = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CoreLogSessionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AllowMixedPortFallback = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CoreVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ConnectionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool DeferTun = false);

/// <summary>A temporary configuration view: same main configuration plus typed routes.</summary>
public sealed record RewriteRoute(string Base, string Host, string Provider, bool Port8080 = false, bool Port8090 = false, bool Port1088 = false, bool Port17890 = false);

/// <summary>A non-secret runtime GEOIP candidate considered by Blue/Green rescue exactly once for this invocation.</summary>
public sealed record GeoResourceDescriptor(string Path, long FileAttributes, long Length, long CreationTimeTicks, long LastWriteTimeTicks);

/// <summary>Validated main-configuration content supplied with a temporary rewrite request.</summary>
public sealed record ConfigurationDescriptor(string LogLevel, IReadOnlyList<string> Rules, string SelectedProxy);

/// <summary>The bounded result returned for one service request.</summary>
public sealed record ServiceResponse(bool Success, string Message, string? Body = null, bool HttpSuccess = false, bool ProcessRunning = false)
{
    /// <summary>Returns an unsuccessful fixed-vocabulary response.</summary>
    public static ServiceResponse Failure(string message)
    {
        // A failure always reports Success and HttpSuccess as false. Body stays null and
        // ProcessRunning stays false from the record defaults, so callers should not read process
        // state from a failure response.
        return new ServiceResponse(false, message, HttpSuccess: false);
    }
}

/// <summary>The exact start parameters that Service passes to one core process.</summary>
public sealed record CoreStartRequest(
    string Configuration,
    string Path,
    string ExpectedRuntimeRevision,
    int ControllerPort,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CoreLogSessionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AllowMixedPortFallback = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CoreVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ConnectionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool DeferTun = false);

/// <summary>The non-secret identity of the Service-owned core process.</summary>
public sealed record CoreProcessIdentity(int ProcessId, long StartedUtcTicks);
