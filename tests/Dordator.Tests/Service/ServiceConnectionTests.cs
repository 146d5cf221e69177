using Dordator.Client.Runtime;
using Dordator.Service;
using Dordator.Shared;

namespace Dordator.Tests.Service;

// The client's requests as ClientController sends them, handed to the service's ServiceHost as the
// pipe would hand them (one caller SID); the core behind the host is a fake unless said otherwise.
public class ServiceConnectionTests
{
    const string Owner = "S-1-5-21-1";
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    sealed class FakeCore : IServiceCore
    {
        public string State { get; private set; } = CoreState.Idle;
        public int Stops;
        public bool? DeferredTun;
        public Task StartAsync(string configuration, CancellationToken ct, RewriteRoute? rewrite = null) { State = CoreState.Running; return Task.CompletedTask; }
        public Task StartAsync(string configuration, CancellationToken ct, RewriteRoute? rewrite, ServiceGeoInput? geo, int? controllerPort,
            bool? allowMixedPortFallback, bool deferTun = false) { DeferredTun = deferTun; return StartAsync(configuration, ct); }
        public Task ActivateTunAsync(CancellationToken ct) { DeferredTun = false; return Task.CompletedTask; }
        public Task StartProbeAsync(string configuration, CancellationToken ct) { State = CoreState.Running; return Task.CompletedTask; }
        public Task<string> RequestAsync(ServiceAction action, string path, string? body, CancellationToken ct) => Task.FromResult("{}");
        public Task StopAsync() { Stops++; State = CoreState.Idle; return Task.CompletedTask; }
        public void Dispose() { }
    }

    sealed class PipeToHost(ServiceHost host) : IConnectionService
    {
        public Task<ServiceReply> SendAsync(ServiceRequest request, CancellationToken ct) => host.HandleAsync(Owner, request, ct);
        public Task<ServiceReply> SendAsync(ServiceRequest request, IReadOnlyList<GeoResourceInput> resources, CancellationToken ct) => host.HandleAsync(Owner, request, ct);
        public Task<ServiceReply> ActivateTunAsync(ServiceReply reply, CancellationToken ct) =>
            SendAsync(new ServiceRequest(ServiceAction.ActivateTun, ConnectionId: reply.ConnectionId), ct);
    }

    // The start as ClientController.ConnectInternal.cs sends it for a configuration with TUN enabled.
    static ServiceRequest ClientStart(string configuration, string logSession, string? connection) =>
        new(ServiceAction.ConnectConfig, configuration, null, null, null, null, null, null, ListenerPortDefaults.Controller, null, false,
            logSession, true, null, connection, true);

    // The log session id is the controller's own; its log read and clear are sent as
    // ClientController.PageLoads.cs and ClientController.NodeDetection.cs send them (the clear's journal
    // step needs DPAPI, so the action itself doesn't run here).
    [Fact]
    public async Task TheClientsDeferredStartTunActivationAndLogRequestsAreAccepted()
    {
        var core = new FakeCore();
        using var host = new ServiceHost(core);
        var service = new PipeToHost(host);
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, service, deferConnectionInitialization: true);
        try
        {
            var logSession = controller.Snapshot.AutomationAccountIdentity;
            var connection = Guid.NewGuid().ToString("D");
            var started = await service.SendAsync(ClientStart("""{"tun":{"enable":true}}""", logSession, connection), CancellationToken.None);
            Assert.Equal((true, connection, (bool?)true), (started.Success, started.ConnectionId, core.DeferredTun));
            Assert.True((await service.ActivateTunAsync(started, CancellationToken.None)).Success);
            Assert.False(core.DeferredTun);
            Assert.True((await service.SendAsync(new ServiceRequest(ServiceAction.GetLog, CoreLogSessionId: logSession), CancellationToken.None)).Success);
            Assert.True((await service.SendAsync(new ServiceRequest(ServiceAction.ClearLogs, null, null, null, null, null, null, null, null, null, false,
                logSession, null, null, null, false), CancellationToken.None)).Success);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // Through the service's own core supervisor: its configuration check runs before any process.
    [Fact]
    public async Task ADeferredStartIsRefusedWithoutTunEnabledOrWithoutAConnectionId()
    {
        using var host = new ServiceHost(new CoreSupervisor(_ => Task.CompletedTask));
        var logSession = Guid.NewGuid().ToString("D");
        var withoutTun = await Assert.ThrowsAsync<ConnectionFailureException>(() =>
            host.HandleAsync(Owner, ClientStart("{}", logSession, Guid.NewGuid().ToString("D")) with { ControllerPort = null }, CancellationToken.None));
        Assert.Contains("Deferred TUN", withoutTun.InnerException!.Message);
        var withoutId = await Assert.ThrowsAsync<InvalidDataException>(() =>
            host.HandleAsync(Owner, ClientStart("""{"tun":{"enable":true}}""", logSession, null), CancellationToken.None));
        Assert.Equal("The requested TUN operation is not valid for this service request.", withoutId.Message);
        Assert.Equal(CoreState.Stopped, (await host.HandleAsync(Owner, new(ServiceAction.Status), CancellationToken.None)).State);
    }
}
