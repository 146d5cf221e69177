using Dordator.Service;
using Dordator.Shared;

namespace Dordator.Tests.Service;

public class ServiceHostTests
{
    const string Owner = "S-1-5-21-1", Other = "S-1-5-21-2";

    sealed class FakeCore : IServiceCore
    {
        public string State { get; set; } = CoreState.Idle;
        public int Stops;
        public string? Applied;
        public Exception? ApplyError;
        public Task StartAsync(string configuration, CancellationToken ct, RewriteRoute? rewrite = null) { State = CoreState.Running; return Task.CompletedTask; }
        public Task StartProbeAsync(string configuration, CancellationToken ct) { State = CoreState.Running; return Task.CompletedTask; }
        public Task<string> RequestAsync(ServiceAction action, string path, string? body, CancellationToken ct) => Task.FromResult("{}");
        public Task StopAsync() { Stops++; State = CoreState.Idle; return Task.CompletedTask; }
        public Task ApplyConfigurationAsync(string configuration, CancellationToken ct) => ApplyError is { } e ? Task.FromException(e) : Task.FromResult(Applied = configuration);
        public void Dispose() { }
    }

    readonly FakeCore core = new();
    readonly ServiceHost host;
    readonly string connection = Guid.NewGuid().ToString("D");

    public ServiceHostTests() => host = new ServiceHost(core);

    Task<ServiceReply> Send(string sid, ServiceRequest request) => host.HandleAsync(sid, request, CancellationToken.None);
    Task<ServiceReply> Start() => Send(Owner, new(ServiceAction.Start, "{}", ConnectionId: connection));

    [Fact]
    public async Task AStartBelongsToItsCallerWhoseStatusShowsTheSession()
    {
        var started = await Start();
        Assert.True(started.Success);
        Assert.Equal((CoreState.Running, connection), (started.State, started.ConnectionId));
        var status = await Send(Owner, new(ServiceAction.Status));
        Assert.Equal((started.RuntimeRevision, connection, MihomoDistribution.EmbeddedVersion), (status.RuntimeRevision, status.ConnectionId, status.ActiveCoreVersion));
        var refused = await Send(Other, new(ServiceAction.Start, "{}"));
        Assert.False(refused.Success);
        Assert.Equal("the service is already owned by another identity", refused.Error);
    }

    [Fact]
    public async Task MalformedRequestsAreRefusedBeforeDispatch()
    {
        foreach (var request in new ServiceRequest[]
        {
            new(ServiceAction.Status, ConnectionId: connection),
            new(ServiceAction.Start, "{}", ConnectionId: "not-a-guid"),
            new(ServiceAction.Disconnect),
            new(ServiceAction.Start, "{}", CoreVersion: "1.19"),
            new(ServiceAction.Status, AllowMixedPortFallback: true),
            new(ServiceAction.Start, "{}", ControllerPort: 0),
            new(ServiceAction.Heartbeat, ExpectedRuntimeRevision: connection),
            new(ServiceAction.Status, AcceptRawJsonResponse: true),
            new(ServiceAction.SetLogLevel, Body: "verbose"),
        })
            await Assert.ThrowsAsync<InvalidDataException>(() => Send(Owner, request));
        Assert.Equal(0, core.Stops);
    }

    [Fact]
    public async Task AStaleDisconnectLeavesTheSessionAndTheCurrentOneStopsIt()
    {
        await Start();
        Assert.True((await Send(Owner, new(ServiceAction.Disconnect, ConnectionId: Guid.NewGuid().ToString("D")))).Success);
        Assert.Equal(0, core.Stops);
        Assert.Equal(CoreState.Stopped, (await Send(Owner, new(ServiceAction.Disconnect, ConnectionId: connection))).State);
        Assert.Equal(1, core.Stops);
    }

    [Fact]
    public async Task ATransferQuotingTheCurrentRevisionIsAppliedUnderANewOne()
    {
        var revision = (await Start()).RuntimeRevision;
        var applied = await Send(Owner, new(ServiceAction.ConfigurationTransfer, "{\"rules\":[]}", ExpectedRuntimeRevision: revision));
        Assert.True(applied.Success);
        Assert.Equal("{\"rules\":[]}", core.Applied);
        Assert.NotEqual(revision, applied.RuntimeRevision);
        var stale = await Send(Owner, new(ServiceAction.ConfigurationTransfer, "{}", ExpectedRuntimeRevision: revision));
        Assert.Equal((false, DiagnosticFailureCode.TransferOutcomeUnknown), (stale.Success, stale.FailureCode));
    }

    [Fact]
    public async Task ARejectedTransferKeepsTheRevisionAndAFailedOneLeavesTheOutcomeUnknown()
    {
        var revision = (await Start()).RuntimeRevision;
        core.ApplyError = new ConnectionFailureException(DiagnosticFailureCode.InvalidRequest, "rejected", 400);
        var rejected = await Send(Owner, new(ServiceAction.ConfigurationTransfer, "{}", ExpectedRuntimeRevision: revision));
        Assert.Equal((DiagnosticFailureCode.InvalidRequest, 400, revision), (rejected.FailureCode, rejected.NativeCode, rejected.RuntimeRevision));
        core.ApplyError = new IOException("lost");
        Assert.Equal(DiagnosticFailureCode.TransferOutcomeUnknown,
            (await Send(Owner, new(ServiceAction.ConfigurationTransfer, "{}", ExpectedRuntimeRevision: revision))).FailureCode);
        var write = await Send(Owner, new(ServiceAction.Write, Path: "/configs"));
        Assert.Equal((false, CoreState.Stopped), (write.Success, write.State));
    }

    [Fact]
    public async Task AProbeStoppedBeforeItStartsCannotStartLater()
    {
        var probe = Guid.NewGuid().ToString("N");
        Assert.True((await Send(Owner, new(ServiceAction.ProbeStop, ProbeId: probe))).Success);
        var late = await Send(Owner, new(ServiceAction.ProbeStart, "{}", ProbeId: probe));
        Assert.Equal((false, "the isolated probe was already stopped"), (late.Success, late.Error));
    }

    [Fact]
    public async Task AProbesGeoResourcesAreToldOnlyToItsOwner()
    {
        var probe = Guid.NewGuid().ToString("N");
        Assert.True((await Send(Owner, new(ServiceAction.ProbeStart, "{}", ProbeId: probe))).Success);
        var told = await Send(Owner, new(ServiceAction.ValidateConfiguration, ProbeId: probe));
        Assert.Equal((true, """{"geo-resources":{}}"""), (told.Success, told.Data));
        Assert.False((await Send(Other, new(ServiceAction.ValidateConfiguration, ProbeId: probe))).Success);
        Assert.False((await Send(Owner, new(ServiceAction.ValidateConfiguration, ProbeId: Guid.NewGuid().ToString("N")))).Success);
    }

    [Fact]
    public async Task AControllerPathOutsideThePolicyIsDenied()
    {
        await Start();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Send(Owner, new(ServiceAction.Stream, Path: "/../secret")));
    }

    [Fact]
    public async Task AnOwnerWithoutHeartbeatsIsDroppedByTheLeaseCheck()
    {
        await Start();
        await host.CheckLeaseAsync(TimeSpan.Zero, CancellationToken.None);
        Assert.Equal(1, core.Stops);
        Assert.True((await Send(Other, new(ServiceAction.Start, "{}"))).Success);
    }

    [Fact]
    public void FailuresAreReportedWithTheirCodeAndOnlyIntendedMessages()
    {
        Assert.Equal((DiagnosticFailureCode.CleanupUnresolved, "stuck"), Reply(new RuntimeCleanupException("stuck")));
        Assert.Equal((DiagnosticFailureCode.InvalidRequest, "bad"), Reply(new InvalidDataException("bad")));
        Assert.Equal((DiagnosticFailureCode.CoreFailed, "the requested core operation failed"), Reply(new InvalidOperationException("C:\\secret")));
        static (DiagnosticFailureCode, string?) Reply(Exception error) => ServiceHost.FailureReply(error) is var r ? (r.FailureCode, r.Error) : default;
    }
}
