using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dordator.Service;
using Dordator.Shared;

namespace Dordator.Tests.Service;

public class MixedPortSelectionTests
{
    static (TcpListener Listener, int Port) TakeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    [Fact]
    public void APreferredPortTakenOnLoopbackGivesTheNextCandidateThatIsNotTheController()
    {
        var (taken, port) = TakeLoopbackPort();
        using var _ = taken;
        Assert.Equal(port + 2, MixedPortSelection.Select(new JsonObject(), port, port + 1, null!, allowFallback: true));
    }

    [Fact]
    public void AFreePreferredPortIsKept()
    {
        var (taken, port) = TakeLoopbackPort();
        taken.Stop();
        Assert.Equal(port, MixedPortSelection.Select(new JsonObject(), port, 19090, null!, allowFallback: false));
    }

    [Fact]
    public void WithoutFallbackATakenPortIsRefusedAsOccupied()
    {
        var (taken, port) = TakeLoopbackPort();
        using var _ = taken;
        var error = Assert.Throws<ConnectionFailureException>(() =>
            MixedPortSelection.Select(new JsonObject(), port, port + 1, null!, allowFallback: false));
        Assert.Equal(DiagnosticFailureCode.LocalPortOccupied, error.FailureCode);
    }

    [Fact]
    public void CandidatesWrapFromTheTopAndFromPrivilegedPortsTo1025()
    {
        Assert.Equal(2001, MixedPortSelection.NextCandidate(2000));
        Assert.Equal(1025, MixedPortSelection.NextCandidate(65535));
        Assert.Equal(1025, MixedPortSelection.NextCandidate(80));
    }

    [Fact]
    public void AnAddressThatCannotBeBoundAtAllEndsTheSearchAsAnAllocationFailure()
    {
        var error = Assert.Throws<ConnectionFailureException>(() => MixedPortSelection.Select(new JsonObject(), 7890, 19090, null!, true,
            bind: (_, _) => throw new SocketException((int)SocketError.AccessDenied)));
        Assert.Equal(DiagnosticFailureCode.LocalPortAllocationFailed, error.FailureCode);
    }

    [Fact]
    public void AnotherSocketErrorKeepsThePreferredPortUnconfirmed() =>
        Assert.Equal(7890, MixedPortSelection.Select(new JsonObject(), 7890, 19090, null!, false,
            bind: (_, _) => throw new SocketException((int)SocketError.AddressNotAvailable)));
}
