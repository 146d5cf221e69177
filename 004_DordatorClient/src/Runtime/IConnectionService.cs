using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The client's way to the proxy core: one request to the service and its reply. A reply that
/// reports a failure is returned, not thrown, except a refused Start or TUN switch-on, which throws
/// a ConnectionFailureException with the reply's code and error; transport failures throw.
/// </summary>
public interface IConnectionService
{
    Task<ServiceReply> SendAsync(ServiceRequest request, CancellationToken ct);

    /// <summary>
    /// Sends a Start or ProbeStart whose geo resources follow the request on the same pipe, in the
    /// order given.
    /// </summary>
    Task<ServiceReply> SendAsync(ServiceRequest request, IReadOnlyList<GeoResourceInput> resources, CancellationToken ct);

    /// <summary>Turns on the TUN of the connection that a deferred-TUN Start reply names.</summary>
    Task<ServiceReply> ActivateTunAsync(ServiceReply reply, CancellationToken ct);
}
