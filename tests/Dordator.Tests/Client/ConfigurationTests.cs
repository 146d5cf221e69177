using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Runtime;

namespace Dordator.Tests.Client;

public class ConfigurationTests
{
    [Fact]
    public void BoundedReaderDecodesByMarkAndRefusesControlCharacters()
    {
        Assert.Equal("{}", BoundedFileReader.Decode([0xEF, 0xBB, 0xBF, (byte)'{', (byte)'}']));
        Assert.Equal("{}", BoundedFileReader.Decode([0, (byte)'{', 0, (byte)'}']));
        Assert.Equal("{}", BoundedFileReader.Decode([0xFF, 0xFE, (byte)'{', 0, (byte)'}', 0]));
        Assert.Throws<InvalidDataException>(() => BoundedFileReader.Decode([0xFF, 0xFE, 0, 0, (byte)'{', 0, 0, 0]));
        Assert.Throws<InvalidDataException>(() => BoundedFileReader.Decode([(byte)'{', 1, (byte)'}']));
        Assert.Throws<InvalidDataException>(() => BoundedFileReader.Decode([0xC3, 0x28]));
    }

    [Fact]
    public async Task BoundedReaderStopsOversizedStreams()
    {
        using var stream = new MemoryStream(new byte[33554435]);
        await Assert.ThrowsAsync<InvalidDataException>(() => BoundedFileReader.ReadConfigurationAsync(stream, default));
    }

    [Fact]
    public void DefaultTargetPrefersGlobalThenMatchThenSelectGroup()
    {
        Assert.Equal(2, CustomRoutingRules.TargetIndex(["DOMAIN", "a", "P"]));
        Assert.Equal(1, CustomRoutingRules.TargetIndex(["match", "P"]));
        Assert.Equal(3, CustomRoutingRules.TargetIndex(["AND", "((DOMAIN,a))", "x", "P"]));
        Assert.Equal(-1, CustomRoutingRules.TargetIndex([" "]));
        Assert.Equal("GLOBAL", CustomRoutingRules.DefaultTarget(JsonNode.Parse("""{"proxy-groups":[{"name":"GLOBAL"},{"name":"A","type":"select"}]}""")!.AsObject()));
        Assert.Equal("B", CustomRoutingRules.DefaultTarget(JsonNode.Parse("""{"proxy-groups":[{"name":"A","type":"select"},{"name":"B"}],"rules":["MATCH,B"]}""")!.AsObject()));
        Assert.Equal("A", CustomRoutingRules.DefaultTarget(JsonNode.Parse("""{"proxy-groups":[{"name":"B","type":"url-test"},{"name":"A","type":"select"}]}""")!.AsObject()));
        Assert.Equal("n", CustomRoutingRules.DefaultTarget(JsonNode.Parse("""{"proxies":[{"name":"n"}]}""")!.AsObject()));
    }

    [Fact]
    public void RewriteSettingsGenerateConfigFromHostsAndGroups()
    {
        var settings = new RewriteSettings
        {
            Enabled = true,
            Hostnames = "a.example\nb.example, a.example",
            RulesJson = """{"rules":[],"rewrite_groups":[{"Hostnames":["c.example"],"rules":[{"Type":"url-302","Content":"^https://c","Replacement":"https://d"}]},{"IsActive":false,"Hostnames":["off.example"]}]}""",
        };
        var config = JsonNode.Parse(settings.GenerateConfig())!;
        Assert.Equal(["a.example", "b.example", "c.example"], config["hostnames"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.Equal("127.0.0.1:18899", config["listen"]!.GetValue<string>());
        Assert.Equal(["a.example", "b.example", "c.example"], settings.GetRoutingPlan().Hostnames);
    }

    [Theory]
    [InlineData("""{"rules":[{"Type":"nope","Content":"x"}]}""")]
    [InlineData("""{"rules":[{"Type":"header-add","Content":"x"}]}""")]
    [InlineData("""{"rules":[{"Type":"url-302","Content":""}]}""")]
    [InlineData("""{"rules":[{"Type":"url-302","Content":"x","Unknown":1}]}""")]
    [InlineData("""{"rules":[],"rules":[]}""")]
    [InlineData("""{"other":[]}""")]
    [InlineData("""{"rules":[{"IsActive":"yes","Type":"url-302","Content":"x"}]}""")]
    [InlineData("""{"rules":[{"Type":"url-302","Content":"x","Rule":{"Protocol":"h2","Extra":1}}]}""")]
    [InlineData("""{"rules":[{"Type":"url-302","Content":"x","Rule":1}]}""")]
    [InlineData("""{"rewrite_groups":[{"Name":"g"}]}""")]
    [InlineData("""{"rewrite_groups":[{"Hostnames":["a.example:443"]}]}""")]
    public void RewriteRulesWithInvalidShapesAreRefused(string rules) =>
        Assert.Throws<InvalidDataException>(() => RewriteSettings.ImportRulesJson(rules));

    [Fact]
    public void RewriteLimitsAndPortsAreChecked()
    {
        Assert.Throws<InvalidDataException>(() => new RewriteSettings { UpstreamPort = 18899 }.GenerateConfig());
        Assert.Throws<InvalidDataException>(() => new RewriteSettings().GetRoutingPlan([18900]));
        Assert.Throws<InvalidDataException>(() => new RewriteSettings { Enabled = true }.GetRoutingPlan());
        Assert.Throws<InvalidDataException>(() => new RewriteSettings { Hostnames = "a.example/path" }.GenerateConfig());
    }

    [Fact]
    public void ScriptAndEventRulesRouteWithoutHostsAndCacheTheirScripts()
    {
        var settings = new RewriteSettings
        {
            Enabled = true,
            RulesJson = """
                {"rules":[{"Type":"response-script","Content":"event-network","Replacement":"https://s.example/a.js"},
                 {"IsActive":false,"Type":"request-script","Content":"x","Replacement":"https://s.example/b.js"},
                 {"Type":"request-script","Content":"y","Original":"o","Replacement":"https://s.example/c.js"}]}
                """,
        };
        Assert.Equal([Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("https://s.example/a.js")))], settings.ScriptCacheKeys());
        var plan = settings.GetRoutingPlan();
        Assert.Equal((0, true), (plan.Hostnames.Count, plan.RoutePlainHttp));
        // Once groups exist, top-level rules no longer count.
        Assert.Throws<InvalidDataException>(() => (settings with { RulesJson = settings.RulesJson.TrimEnd()[..^1] + ""","rewrite_groups":[{"rules":[]}]}""" }).GetRoutingPlan());
    }

    [Fact]
    public void InactiveDraftsAreKeptAndImportKeepsTheGivenForm()
    {
        Assert.Equal("""{"rules":[{"Type":"draft"}],"rewrite_groups":[{"IsActive":false,"rules":[{"Content":""}]}]}""",
            RewriteSettings.ImportRulesJson("""{"rewrite_groups":[{"IsActive":false,"rules":[{"Content":""}]}],"rules":[{"Type":"draft"}]}"""));
        Assert.Equal("""[{"IsActive":false,"Type":"draft"}]""", RewriteSettings.ImportRulesJson("""[{"IsActive":false,"Type":"draft"}]"""));
        Assert.Equal("""{"rules":[],"rewrite_groups":[]}""", RewriteSettings.ImportRulesJson("""{"rules":[]}"""));
    }
}
