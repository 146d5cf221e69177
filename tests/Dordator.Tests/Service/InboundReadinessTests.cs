using System.Buffers.Binary;
using System.Net;
using System.Text.Json.Nodes;
using Dordator.Service;
using Dordator.Shared;
using Endpoint = Dordator.Service.InboundReadiness.Endpoint;

namespace Dordator.Tests.Service;

public class InboundReadinessTests
{
    // The keys are the service's hidden-string stand-ins, which is what Expected reads.
    static JsonObject Configuration(bool lan) => new()
    {
        [Messages.H()] = lan, [Messages.h()] = 7890, [Messages.I()] = 7891, [Messages.i()] = 0
    };

    [Fact]
    public void ExpectedOpensTcpAndUdpButTcpOnlyOnTheHttpPortOnLoopbackUnlessLanIsAllowed()
    {
        Assert.Equal(
            [new Endpoint(IPAddress.Loopback, 7890, false), new(IPAddress.Loopback, 7890, true), new(IPAddress.Loopback, 7891, false)],
            InboundReadiness.Expected(Configuration(false)));
        Assert.All(InboundReadiness.Expected(Configuration(true)), e => Assert.Equal(IPAddress.Any, e.Address));
    }

    static byte[] TcpTable(params (uint State, byte[] Address, int Port, int Pid)[] rows)
    {
        var bytes = new byte[4 + rows.Length * 24];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)rows.Length);
        for (var i = 0; i < rows.Length; i++)
        {
            var row = bytes.AsSpan(4 + i * 24, 24);
            BinaryPrimitives.WriteUInt32LittleEndian(row, rows[i].State);
            rows[i].Address.CopyTo(row[4..]);
            BinaryPrimitives.WriteUInt16BigEndian(row[8..], (ushort)rows[i].Port);
            BinaryPrimitives.WriteInt32LittleEndian(row[20..], rows[i].Pid);
        }
        return bytes;
    }

    [Fact]
    public void ParseKeepsOnlyTheListenersOfTheProcess()
    {
        var table = TcpTable((2, [127, 0, 0, 1], 7890, 42), (5, [127, 0, 0, 1], 7891, 42), (2, [0, 0, 0, 0], 7892, 7));
        Assert.Equal([new Endpoint(IPAddress.Loopback, 7890, false)], InboundReadiness.Parse(table, false, false, 42));
    }

    [Fact]
    public void ParseRefusesATableShorterThanItsRowCount()
    {
        var table = TcpTable((2, [127, 0, 0, 1], 7890, 42));
        BinaryPrimitives.WriteUInt32LittleEndian(table, 2);
        Assert.Throws<InvalidDataException>(() => InboundReadiness.Parse(table, false, false, 42));
    }

    [Fact]
    public void AnIpv6WildcardSatisfiesAnIpv4WildcardButNotTheOtherWayRound()
    {
        Assert.True(InboundReadiness.Matches(new(IPAddress.Any, 53, true), new(IPAddress.IPv6Any, 53, true)));
        Assert.False(InboundReadiness.Matches(new(IPAddress.IPv6Any, 53, true), new(IPAddress.Any, 53, true)));
        Assert.False(InboundReadiness.Matches(new(IPAddress.Any, 53, true), new(IPAddress.IPv6Any, 53, false)));
    }

    [Fact]
    public void TheDnsListenerNeedsOwnTcpAndUdpThatNoRequiredEndpointClaims()
    {
        var dns = new IPEndPoint(IPAddress.Loopback, 1053);
        Endpoint tcp = new(IPAddress.Loopback, 1053, false), udp = new(IPAddress.Loopback, 1053, true);
        Assert.Null(InboundReadiness.CheckDnsListener(null, [], []));
        Assert.Null(InboundReadiness.CheckDnsListener(dns, [], [tcp, udp]));
        Assert.Equal(new DnsListenerIssue("127.0.0.1:1053", false, true), InboundReadiness.CheckDnsListener(dns, [], [tcp]));
        Assert.Equal(new DnsListenerIssue("127.0.0.1:1053", true, true), InboundReadiness.CheckDnsListener(dns, [tcp, udp], [tcp, udp]));
    }
}
