using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

// The policy's key lists and messages come from the hidden string table, whose stand-in returns each
// member's own name: "bM" is the only top-level key Validate knows, "M" is the mixed port, "S" the
// rules, "bd" the listeners, "bb" a port, and an error message is the name of the member it reads.
// Under the stand-in the geodata patterns "bq" and "bQ" match the same text, as they ignore case.
public class CoreConfigurationPolicyTests
{
    static JsonObject J(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void AKnownSectionIsAcceptedUnchangedWithinTheDepthLimit()
    {
        var json = "{\"bM\":" + new string('[', 39) + new string(']', 39) + "}";
        Assert.Equal(json, CoreConfigurationPolicy.Validate(json).ToJsonString());
    }

    [Theory]
    [InlineData("{\"bM\":1,\"mixed-port\":7890}", "OBVmixed-port")]
    [InlineData("[1]", "n")]
    [InlineData("deep", "f")]
    [InlineData("large", "d")]
    public void ADocumentOutsideThePolicyIsRejected(string json, string message)
    {
        json = json switch
        {
            "deep" => "{\"bM\":" + new string('[', 40) + new string(']', 40) + "}",
            // 8 Mi two-byte characters: under the limit in characters, over it in UTF-8 bytes.
            "large" => "{\"bM\":\"" + new string('é', 8 * 1024 * 1024) + "\"}",
            _ => json
        };
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => CoreConfigurationPolicy.Validate(json)).Message);
    }

    [Theory]
    [InlineData("{}", "j")]
    [InlineData("{\"G\":{}}", "H")]
    public void APayloadChangeWithoutMatchingProvidersIsRejected(string current, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(
            () => CoreConfigurationPolicy.ValidateProviderPayloadChange(J(current), "{}")).Message);

    [Fact]
    public void ARoutingUpdateCopiesEditsAndDeletionsOnly()
    {
        var destination = J("{\"S\":[\"MATCH,a\"],\"T\":[{\"n\":1}],\"M\":2}");
        Assert.True(CoreConfigurationPolicy.TryCopyRoutingUpdate(
            J("{\"S\":[\"MATCH,a\"],\"T\":[{\"n\":1}],\"M\":1}"), J("{\"S\":[\"MATCH,b\"],\"M\":1}"), destination));
        Assert.Equal("{\"S\":[\"MATCH,b\"],\"M\":2}", destination.ToJsonString());
    }

    [Theory]
    [InlineData("{\"M\":1}", "{\"M\":2}", "{\"M\":1}")]
    [InlineData("{\"S\":[\"a\"]}", "{\"S\":[\"b\"]}", "{\"S\":[\"c\"]}")]
    [InlineData("{\"S\":[\"a\"]}", "{\"S\":[\"x,bp\"]}", "{\"S\":[\"a\"]}")]
    public void ARoutingUpdateOutsideTheRoutingKeysADivergedTargetOrNewGeoDataIsRefused(string previous, string candidate, string destination)
    {
        var target = J(destination);
        Assert.False(CoreConfigurationPolicy.TryCopyRoutingUpdate(J(previous), J(candidate), target));
        Assert.Equal(destination, target.ToJsonString());
    }

    [Theory]
    [InlineData("{\"S\":[\"a,BP\"]}", "Bs")]
    [InlineData("{\"s\":{\"k\":[\"bq\"]}}", "BM,bR")]
    [InlineData("{\"u\":{\"Bo\":[\"bp\"]}}", "Bs")]
    [InlineData("{\"g\":{\"p\":{\"BP\":\"Bp\",\"J\":[\"bp\"]},\"q\":{\"BP\":\"other\",\"J\":[\"bq\"]}}}", "Bs")]
    [InlineData("{\"x\":true,\"m\":{\"BQ\":true,\"Bj\":[\"1\"]}}", "Bm")]
    [InlineData("{\"m\":{\"BQ\":true,\"Bj\":[\"1\"],\"BI\":{\"Br\":false,\"BS\":[\"y\"]}}}", "Bs")]
    [InlineData("{\"m\":{\"BQ\":true,\"Bl\":[\"bq\"],\"Bq\":{\"bp\":\"1\"}}}", "BM,Bs,bR")]
    [InlineData("{\"m\":{\"BQ\":false,\"Bl\":[\"bp\"],\"Bj\":[\"1\"]}}", "")]
    public void RequiredGeoDataFollowsEveryRuleSource(string json, string expected) =>
        Assert.Equal(expected, string.Join(",", CoreConfigurationPolicy.RequiredGeoData(J(json)).Order(StringComparer.Ordinal)));

    [Fact]
    public void ListenerPortsReserveEveryInboundAndTheControllerMustAvoidThem()
    {
        var configuration = J("{\"M\":1000,\"m\":{\"N\":\"127.0.0.1:1053\"},\"bb\":7000,\"bC\":0,\"bd\":[{\"bb\":\"80,9001-9002\"},{\"bb\":9500}]}");
        var rewrite = new RewriteRoute(2000, 2001, [], true);
        Assert.Equal([80, 1000, 1053, 2000, 2001, 7000, 9001, 9002, 9500], CoreConfigurationPolicy.RuntimeListenerPorts(configuration, rewrite).Order());
        Assert.Equal([7890], CoreConfigurationPolicy.RuntimeListenerPorts(J("{}"), null));
        CoreConfigurationPolicy.ValidateControllerPort(configuration, 3000, rewrite);
        CoreConfigurationPolicy.ValidateControllerPort(configuration, null);
        Assert.Equal("L", Assert.Throws<InvalidDataException>(() => CoreConfigurationPolicy.ValidateControllerPort(configuration, 65536)).Message);
        foreach (var taken in new[] { 1053, 9001, 2001 })
            Assert.Equal("l", Assert.Throws<InvalidDataException>(() => CoreConfigurationPolicy.ValidateControllerPort(configuration, taken, rewrite)).Message);
        CoreConfigurationPolicy.RemoveAdditionalInbounds(configuration);
        Assert.Empty(CoreConfigurationPolicy.AdditionalInboundPorts(configuration));
        Assert.Equal(1000, configuration["M"]!.GetValue<int>());
    }

    [Theory]
    [InlineData("{\"bd\":[{\"bb\":\"a\"}]}", "bK")]
    [InlineData("{\"bd\":[{\"bb\":true}]}", "bK")]
    [InlineData("{\"bd\":[{\"bb\":\"80-x\"}]}", "bk")]
    [InlineData("{\"bd\":[{\"bb\":\"90-80\"}]}", "bL")]
    [InlineData("{\"bd\":[{\"bb\":\"65536\"}]}", "bL")]
    [InlineData("{\"bd\":[{\"bb\":\"80,79-81\"}]}", "bl")]
    [InlineData("{\"bb\":\"7000\"}", "bE")]
    public void AMalformedInboundPortIsRejected(string json, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => CoreConfigurationPolicy.AdditionalInboundPorts(J(json))).Message);
}
