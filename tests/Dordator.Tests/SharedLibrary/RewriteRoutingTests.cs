using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

public class RewriteRoutingTests
{
    const string P = RewriteRouting.ProxyName;
    static JsonObject J(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void HostRulesGoFirstAndTheRewriteListenersAndSniffingAreAdded()
    {
        var config = J("{\"mixed-port\":7000,\"rules\":[\"MATCH,DIRECT\"],\"sniffer\":{\"sniff\":{\"tls\":{\"ports\":[8443]},\"HTTP\":{\"ports\":[8080]},\"http\":{\"ports\":[1]}}}}");
        RewriteRouting.Apply(config, new RewriteRoute(9001, 9002, ["*.Example.com", "a?.x*", "Host.example.org."], false), 9090);
        Assert.Equal(new JsonArray($"DOMAIN-SUFFIX,example.com,{P}", $"DOMAIN-REGEX,^a.\\.x.*$,{P}", $"DOMAIN,host.example.org,{P}", "MATCH,DIRECT"),
            config["rules"], JsonNode.DeepEquals);
        // The rewrite engine listens on the route's port and sends on to the upstream listener,
        // whose sub-rules are the profile's own rules.
        Assert.Equal(9002, config["listeners"]![0]!["port"]!.GetValue<int>());
        Assert.Equal(RewriteRouting.RuleName, config["listeners"]![0]!["rule"]!.GetValue<string>());
        Assert.Equal(new JsonArray("MATCH,DIRECT"), config["sub-rules"]![RewriteRouting.RuleName], JsonNode.DeepEquals);
        Assert.Equal(P, config["proxies"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(9001, config["proxies"]![0]!["port"]!.GetValue<int>());
        Assert.Equal("{\"HTTP\":{\"ports\":[8080]},\"TLS\":{\"ports\":[8443]}}",
            config["sniffer"]!["sniff"]!.ToJsonString());
        Assert.True(config["sniffer"]!["enable"]!.GetValue<bool>());
    }

    [Fact]
    public void PlainHttpWithoutHostsSendsAllTrafficToTheRewriteProxyFirst()
    {
        var config = J("{\"listeners\":[{\"name\":\"own\",\"port\":\"8000\"}]}");
        RewriteRouting.Apply(config, new RewriteRoute(9001, 9002, [], true), 9090);
        Assert.Equal(new JsonArray($"MATCH,{P}", "MATCH,DIRECT"), config["rules"], JsonNode.DeepEquals);
        Assert.Equal(2, config["listeners"]!.AsArray().Count);
        Assert.Equal("{\"ports\":[80],\"override-destination\":true}", config["sniffer"]!["sniff"]!["HTTP"]!.ToJsonString());
        Assert.Equal("{\"ports\":[443]}", config["sniffer"]!["sniff"]!["TLS"]!.ToJsonString());
    }

    [Fact]
    public void ABooleanAllowLanThatIsOffIsAccepted()
    {
        var config = J("{\"allow-lan\":false}");
        RewriteRouting.Apply(config, new RewriteRoute(9001, 9002, ["x"], false), 9090);
        Assert.Equal(new JsonArray($"DOMAIN,x,{P}", "MATCH,DIRECT"), config["rules"], JsonNode.DeepEquals);
    }

    // The extra inbounds are read by CoreConfigurationPolicy, whose hidden key names stand in as
    // "bd" (listeners) and "bb" (port).
    [Theory]
    [InlineData("{}", 7890, 9002, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{}", 9001, 9001, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{}", 0, 9002, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{}", 9090, 9002, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{\"profile\":{\"listen\":\"127.0.0.1:9001\"}}", 9001, 9002, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{\"bd\":[{\"bb\":\"9000-9002\"}]}", 9001, 9003, "x", "Rewrite port conflicts with an Agent-owned port")]
    [InlineData("{\"allow-lan\":\"0.0.0.0\"}", 9001, 9002, "x", "Rewrite requires loopback-only Mihomo")]
    [InlineData("{\"allow-lan\":true}", 9001, 9002, "x", "Rewrite requires loopback-only Mihomo")]
    [InlineData("{}", 9001, 9002, null, "Rewrite Host route is malformed")]
    [InlineData("{\"rules\":[\"MATCH,__RELAYDESK_REWRITE__\"]}", 9001, 9002, "x", "Profile already contains a management name")]
    [InlineData("{}", 9001, 9002, "a/b", "Rewrite Host contains unsupported characters")]
    [InlineData("{}", 9001, 9002, "", "Rewrite Host contains unsupported characters")]
    [InlineData("{}", 9001, 9002, "*.", "Wildcard Host must be a DNS suffix")]
    [InlineData("{}", 9001, 9002, "*.a*.com", "Wildcard Host must be a DNS suffix")]
    public void AConflictingOrMalformedRouteIsRefused(string json, int port, int upstream, string? host, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => RewriteRouting.Apply(
            J(json), new RewriteRoute(port, upstream, host is null ? [] : [host], false), 9090)).Message);
}
