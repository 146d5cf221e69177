using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.Storage;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The service as the controller sees it when none is installed: every request fails to reach it.
internal sealed class NoService : IConnectionService
{
    public Task<ServiceReply> SendAsync(ServiceRequest request, CancellationToken ct) => throw new IOException("no service");
    public Task<ServiceReply> SendAsync(ServiceRequest request, IReadOnlyList<GeoResourceInput> resources, CancellationToken ct) => throw new IOException("no service");
    public Task<ServiceReply> ActivateTunAsync(ServiceReply reply, CancellationToken ct) => throw new IOException("no service");
}

// A credential store that keeps one device and no session, for a panel client a test builds.
internal sealed class MemoryStore : ICredentialStore
{
    readonly DeviceIdentity device = DeviceIdentity.Create();
    public Task<DeviceIdentity> LoadDeviceAsync(string scope, CancellationToken ct = default) => Task.FromResult(device);
    public Task<PanelSession> LoadSessionAsync(string scope, CancellationToken ct = default) => Task.FromResult<PanelSession>(null!);
    public Task SaveSessionAsync(string scope, PanelSession session, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteSessionAsync(string scope, CancellationToken ct = default) => Task.CompletedTask;
}
