/*
 * Defines the JSON-serialized records passed over the Service named pipe and from Service to one
 * core process. A ServiceRequest names an action plus optional inputs. The later parameters carry
 * JsonIgnore attributes, so they are left out of the written JSON while null, or while false for
 * AcceptRawJsonResponse and DeferTun. The first five optional parameters have no such attribute.
 * CoreStartRequest takes several of the same-named fields from a request, but requires
 * Configuration, Path, ExpectedRuntimeRevision and ControllerPort. CoreProcessIdentity pairs a
 * process ID with its start time in UTC ticks, and it exposes the mutex name held while that core
 * runs.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Dordator.Shared;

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




/// <summary>The bounded result returned for one service request.</summary>
public sealed record ServiceResponse(bool Success, string Message, string? Body = null, bool HttpSuccess = false, bool ProcessRunning = false)
{
    /// <summary>Returns an unsuccessful fixed-vocabulary response.</summary>
    public static ServiceResponse Failure(string message)
    {
        // Body defaults to null and ProcessRunning to false, so a failure carries only its
        // message. The named HttpSuccess argument repeats its default of false.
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
public sealed record CoreProcessIdentity(int ProcessId, long StartedUtcTicks)
{
    /// <summary>The machine-wide mutex held while one core process lives.</summary>
    public const string MutexName = Product.CoreSessionMutex;
}
