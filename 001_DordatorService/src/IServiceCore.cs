/*
 * Defines the contract for a service core: starting it, or starting it as a probe, relaying
 * requests, stopping it, and a set of optional capabilities. Most optional members have default
 * bodies that either report a neutral value or throw NotSupportedException, so a core overrides
 * only what it supports. The wider StartAsync overloads step down to narrower ones. The
 * seven-argument overload forwards to the five-argument one unless deferTun is set. The
 * five-argument overload rejects any controller port, then chooses the overload with or without
 * GeoData.
 */
using System.Collections.Generic;
using Dordator.Shared;

namespace Dordator.Service;

internal interface IServiceCore : IDisposable
{
    string State { get; }

    Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite = null);

    Task StartProbeAsync(string configuration, CancellationToken ct);

    Task<string> RequestAsync(ServiceAction action, string path, string? body,
        CancellationToken ct);

    Task StopAsync();

    /// <summary>
    /// These defaults report no forwarding state, no ports, no core process and no DNS issue; a
    /// core that tracks any of them overrides the matching member.
    /// </summary>
    bool ForwardingAfterUnconfirmedApply => false;

    Task<bool> VerifyForwardingAsync(CancellationToken ct) => Task.FromResult(false);

    int? ActiveControllerPort => null;

    int? ActiveMixedPort => null;

    CoreProcessIdentity? ActiveCoreProcess => null;

    DnsListenerIssue? DnsListenerIssue => null;

    Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, ServiceGeoInput? geo, int? controllerPort)
    {
        // Any non-null port fails here instead of being silently dropped, because this default
        // body has no way to pick a loopback controller port.
        if (controllerPort is not null)
            throw new NotSupportedException(
                "This service core cannot select a loopback controller port.");
        // A non-null geo goes to the four-argument overload, whose default throws, so a core must
        // override that overload to accept GeoData; a null geo uses the basic start.
        return geo is not null
            ? StartAsync(configuration, ct, rewrite, geo)
            : StartAsync(configuration, ct, rewrite);
    }

    /// <summary>
    /// allowMixedPortFallback is not passed on by this default, so it has an effect only in a core
    /// that overrides this overload.
    /// </summary>
    Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, ServiceGeoInput? geo, int? controllerPort,
        bool? allowMixedPortFallback, bool deferTun = false)
        => !deferTun
            ? StartAsync(configuration, ct, rewrite, geo, controllerPort)
            : throw new NotSupportedException(
                "This service core cannot defer TUN activation.");

    Task ActivateTunAsync(CancellationToken ct)
        => throw new NotSupportedException("This service core has no deferred TUN.");

    Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, ServiceGeoInput? geo)
        => throw new NotSupportedException(
            "This service core cannot receive validated GeoData.");

    Task StartProbeAsync(string configuration, CancellationToken ct,
        ServiceGeoInput? geo)
        => throw new NotSupportedException(
            "This service core cannot receive validated GeoData.");

    Task ApplyConfigurationAsync(string configuration, CancellationToken ct)
        => throw new NotSupportedException(
            "This service core cannot atomically switch a configuration.");

    /// <summary>
    /// The recent log lines. A core that keeps no log has none.
    /// </summary>
    IReadOnlyList<CoreLogEntry> ReadLogs() => Array.Empty<CoreLogEntry>();

    /// <summary>Empties the log.</summary>
    void ClearLogs() { }

    /// <summary>
    /// Changes what the core records from now on.
    /// </summary>
    Task SetLogLevelAsync(string level, CancellationToken ct)
        => throw new NotSupportedException(
            "This service core has no log to be pitched in.");
}
