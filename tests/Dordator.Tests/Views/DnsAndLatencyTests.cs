using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public class DnsAndLatencyTests
{
    [Fact]
    public void OverridesBracketZonedIpv6AddressesForTheCore()
    {
        var fields = JsonNode.Parse("""
            {"dns":["fe80::1%eth0","1.1.1.1","fe80::2#tag"],"dns_alternative":{"a":"fe80::3%wi fi#x"},"login_domains":["[fe80::4%1]"]}
            """)!.AsObject();
        DnsAddressValidation.NormalizeOverrides(fields);
        Assert.Equal(["[fe80::1%25eth0]", "1.1.1.1", "[fe80::2]#tag"], fields["dns"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Equal("[fe80::3%25wi%20fi]#x", fields["dns_alternative"]!["a"]!.GetValue<string>());
        Assert.Equal("[fe80::4%1]", fields["login_domains"]![0]!.GetValue<string>());
    }

    [Fact]
    public void BasicListAcceptsKnownFormsAndNamesTheFirstBadLine()
    {
        Assert.Null(DnsAddressValidation.BasicIssue("# comment\n\nsystem\n8.8.8.8\nhttps://dns.example/dns-query\ntcp://dns.example:53\nh3://dns.example/q\ndhcp://eth0\ndhcp://system\n2001:db8::1"));
        // The reported line counts blank and comment lines.
        Assert.NotEqual(DnsAddressValidation.BasicIssue("8.8.8.8:"), DnsAddressValidation.BasicIssue("1.1.1.1\r\n# x\r\n8.8.8.8:\r\n"));
        foreach (var bad in new[] { "01.2.3.4:53x", "8.8.8.8:", "udp://dns.example:70000", "gopher://dns.example", "udp://dns.example/path",
                     "https://", "dhcp://eth0/x", "1.2.3", "udp://-bad.example", "tcp://[::1" })
            Assert.NotNull(DnsAddressValidation.BasicIssue(bad));
    }

    [Fact]
    public void AdvancedFieldsNeedStringListsAndObjects()
    {
        Assert.Null(DnsAddressValidation.AdvancedIssue(JsonNode.Parse("""{"dns":["1.1.1.1"],"dns_alternative":{"b":["tls://a.example"],"a":"8.8.8.8"}}""")!.AsObject()));
        Assert.Contains("#2", DnsAddressValidation.AdvancedIssue(JsonNode.Parse("""{"dns":["1.1.1.1",5]}""")!.AsObject())!);
        Assert.Contains("dns_alternative", DnsAddressValidation.AdvancedIssue(JsonNode.Parse("""{"dns_alternative":["1.1.1.1"]}""")!.AsObject())!);
        Assert.NotNull(DnsAddressValidation.AdvancedIssue(JsonNode.Parse("""{"http3_enabled":{"x":["nope nope"]}}""")!.AsObject()));
    }

    [Fact]
    public void LatencyTestAddressIsTrimmedOrRefused()
    {
        Assert.Equal("https://cp.example/generate_204", LatencySettingsValidation.TestUrl("  https://cp.example/generate_204 "));
        foreach (var bad in new[] { null, "", "cp.example/204", "ftp://cp.example/", "http://user@cp.example/", "http://cp.example/a b",
                     "http://cp.example\\x", "http://cp.example/" + new string('a', 2048) })
            Assert.Throws<InvalidDataException>(() => LatencySettingsValidation.TestUrl(bad));
    }
}
