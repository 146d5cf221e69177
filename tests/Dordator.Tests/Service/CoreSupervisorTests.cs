/*
 * Tests CoreSupervisor's static helpers and its start path: choosing the controller port, judging
 * readiness from the configuration the controller reports, reading a TUN failure from a core log
 * line, applying a runtime configuration over HTTP, and refusing a bad start. Port binding and
 * HTTP are injected, as a bind delegate and the Controller handler, so each outcome can be forced
 * without sockets or a core process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Service;
using Dordator.Shared;

namespace Dordator.Tests.Service;

public class CoreSupervisorTests
{
    /// <summary>
    /// An empty reserved-port set.
    /// </summary>
    static readonly IReadOnlySet<int> None = new HashSet<int>();

    [Fact]
    public void TheAutoControllerPortIs19090WhenItIsFree() =>
        Assert.Equal(19090, CoreSupervisor.SelectAutoControllerPort(None, port => port, CancellationToken.None));

    [Fact]
    public void ATakenOrReserved19090GivesAnOsChosenPortOutsideTheReservedOnes()
    {
        var offered = new Queue<int>([19091, 40000]);
        // 19090 is reserved, so another port is asked for; 19091 comes back but is also reserved,
        // so the next offer, 40000, is used.
        Assert.Equal(40000, CoreSupervisor.SelectAutoControllerPort(new HashSet<int> { 19090, 19091 }, _ => offered.Dequeue(), CancellationToken.None));
        // Binding 19090 throws AddressAlreadyInUse, which counts as taken; the next offered port,
        // 40001, is returned.
        Assert.Equal(40001, CoreSupervisor.SelectAutoControllerPort(None,
            port => port == 19090 ? throw new SocketException((int)SocketError.AddressAlreadyInUse) : 40001, CancellationToken.None));
    }

    [Fact]
    public void ThirtyTwoReservedChoicesEndTheSearch()
    {
        // Every offer is the reserved 40000, so the search gives up with a
        // ConnectionFailureException carrying the Backend code.
        var error = Assert.Throws<ConnectionFailureException>(() =>
            CoreSupervisor.SelectAutoControllerPort(new HashSet<int> { 19090, 40000 }, _ => 40000, CancellationToken.None));
        Assert.Equal(DiagnosticFailureCode.Backend, error.FailureCode);
    }

    [Fact]
    public void ReadinessCodeAndMessageAgreeOnWhatTheControllerReports()
    {
        // ReadinessCode and ReadinessFailure must agree: the failure is null exactly when the code
        // is None. The expected port is 7890, and a device is required only when TUN is expected.
        void Check(string json, bool tun, DiagnosticFailureCode code)
        {
            var actual = JsonDocument.Parse(json).RootElement;
            Assert.Equal(code, CoreSupervisor.ReadinessCode(actual, 7890, tun, tun ? WindowsTunPolicy.RequiredDevice : null));
            Assert.Equal(code == DiagnosticFailureCode.None, CoreSupervisor.ReadinessFailure(actual, 7890, tun, tun ? WindowsTunPolicy.RequiredDevice : null) is null);
        }
        Check("""{"mixed-port":7890,"tun":{"enable":false}}""", false, DiagnosticFailureCode.None);
        Check("""{"mixed-port":7890,"tun":{"enable":true,"device":"Dordator"}}""", true, DiagnosticFailureCode.None);
        // A different mixed port gives ProxyPortConflict.
        Check("""{"mixed-port":7891,"tun":{"enable":false}}""", false, DiagnosticFailureCode.ProxyPortConflict);
        // No tun object at all gives Backend.
        Check("""{"mixed-port":7890}""", false, DiagnosticFailureCode.Backend);
        // TUN expected but disabled gives TunUnavailable.
        Check("""{"mixed-port":7890,"tun":{"enable":false}}""", true, DiagnosticFailureCode.TunUnavailable);
        // TUN enabled when not expected, or with another device, gives TunConflict.
        Check("""{"mixed-port":7890,"tun":{"enable":true}}""", false, DiagnosticFailureCode.TunConflict);
        Check("""{"mixed-port":7890,"tun":{"enable":true,"device":"other"}}""", true, DiagnosticFailureCode.TunConflict);
    }

    [Fact]
    public void AProbeIsReadyOnlyDirectWithoutLanListenersOrTun()
    {
        // Direct mode, no LAN access, every listener port 0 and TUN off: the only shape counted as
        // ready.
        const string ready = """{"mode":"direct","allow-lan":false,"port":0,"socks-port":0,"redir-port":0,"tproxy-port":0,"mixed-port":0,"tun":{"enable":false}}""";
        Assert.True(CoreSupervisor.ProbeReadiness(JsonDocument.Parse(ready).RootElement));
        // One non-zero listener port is enough to make it not ready.
        Assert.False(CoreSupervisor.ProbeReadiness(JsonDocument.Parse(ready.Replace("\"mixed-port\":0", "\"mixed-port\":7890")).RootElement));
    }

    [Fact]
    public void ATunFailureIsReadOnlyWhereTheCoreWritesIt()
    {
        const string line = "time=\"t\" level=error msg=\"Start TUN listening error: create wintun adapter: Access is denied.\"";
        // Only a core log line at level error, with the text in msg, is read as TunPermissions;
        // the same words elsewhere give null.
        Assert.Equal(DiagnosticFailureCode.TunPermissions, CoreSupervisor.DiagnoseTunStart(line));
        Assert.Null(CoreSupervisor.DiagnoseTunStart("rule says Start TUN listening error: wintun Access is denied"));
    }

    sealed class Controller(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests, so a test can show that none was sent.
        /// </summary>
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// The base address is never contacted, because the handler answers every request; alive and
    /// readiness default to a running core that is ready at once.
    /// </summary>
    static Task Apply(Controller controller, bool alive = true, Func<CancellationToken, Task>? readiness = null) =>
        CoreSupervisor.ApplyRuntimeAsync(new HttpClient(controller) { BaseAddress = new Uri("http://127.0.0.1:9") },
            new JsonObject { ["mixed-port"] = 7890 }, () => alive, readiness ?? (_ => Task.CompletedTask), CancellationToken.None);

    [Fact]
    public async Task AnAppliedRuntimeWaitsForReadiness()
    {
        var ready = false;
        // After a 204 reply, the apply waits for the readiness delegate.
        await Apply(new Controller(HttpStatusCode.NoContent, ""), readiness: _ => { ready = true; return Task.CompletedTask; });
        Assert.True(ready);
    }

    [Fact]
    public async Task ACleanRejectionLeavesTheRunningConfigurationAndOtherFailuresDoNot()
    {
        var rejected = await Assert.ThrowsAsync<ConnectionFailureException>(() =>
            Apply(new Controller(HttpStatusCode.BadRequest, $$"""{"{{Messages.Dw()}}":"bad rule"}""")));
        Assert.Equal((DiagnosticFailureCode.InvalidRequest, 400), (rejected.FailureCode, rejected.NativeCode));
        // Any other 400 body, or a 200 with a body, gives ConfigurationApply.
        foreach (var failing in new[] { new Controller(HttpStatusCode.BadRequest, """{"a":1,"b":2}"""), new Controller(HttpStatusCode.OK, "{}") })
            Assert.Equal(DiagnosticFailureCode.ConfigurationApply, (await Assert.ThrowsAsync<ConnectionFailureException>(() => Apply(failing))).FailureCode);
        var gone = new Controller(HttpStatusCode.NoContent, "");
        Assert.Equal(DiagnosticFailureCode.ConfigurationApply, (await Assert.ThrowsAsync<ConnectionFailureException>(() => Apply(gone, alive: false))).FailureCode);
        // A core that is not alive fails the apply before any request is sent.
        Assert.Equal(0, gone.Requests);
    }

    [Fact]
    public async Task AnInvalidConfigurationIsRefusedAndTheCoreStaysIdle()
    {
        using var supervisor = new CoreSupervisor(_ => Task.CompletedTask);
        // "[" cannot be rewritten, so the start fails with ConfigurationRewrite.
        var error = await Assert.ThrowsAsync<ConnectionFailureException>(() => supervisor.StartAsync("[", CancellationToken.None));
        Assert.Equal(DiagnosticFailureCode.ConfigurationRewrite, error.FailureCode);
        // The failed start leaves the supervisor Idle.
        Assert.Equal(CoreState.Idle, supervisor.State);
    }

    [Fact]
    public async Task AMissingBundledCoreIsReportedAsAnInvalidConfigurationAndReleasesTheCoreMutex()
    {
        using var supervisor = new CoreSupervisor(_ => Task.CompletedTask);
        // A second start would be refused as another instance if the first had kept the mutex.
        for (var attempt = 0; attempt < 2; attempt++)
            Assert.Equal(DiagnosticFailureCode.ConfigurationInvalid, (await Assert.ThrowsAsync<ConnectionFailureException>(() =>
                supervisor.StartAsync("{}", CancellationToken.None))).FailureCode);
        // Both attempts failed the same way and the supervisor is back to Idle.
        Assert.Equal(CoreState.Idle, supervisor.State);
    }
}
