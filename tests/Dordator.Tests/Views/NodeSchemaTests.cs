using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public class NodeSchemaTests
{
    [Fact]
    public void NodeReadIntoADraftIsWrittenBackWhole()
    {
        var node = JsonNode.Parse("""{"type":"vmess","server":"a.example","port":443,"extra":{"list":[1,"x"],"flag":true}}""")!.AsObject();
        var draft = new NodeSchemaDraft(node);
        Assert.True(JsonNode.DeepEquals(node, draft.Preview()));
        // A draft without a baseline writes only what it generates, so the stored fields are gone.
        Assert.Null(NodeSchemaDraft.NewFrom(node).Preview()["server"]);
    }

    [Fact]
    public void IncompleteNodeIsRefusedAndFormNamesMapBothWays()
    {
        var draft = new NodeSchemaDraft(new JsonObject { ["type"] = "unknown" });
        Assert.NotEmpty(draft.ValidationErrors());
        Assert.Throws<InvalidOperationException>(() => draft.Build());
        Assert.Equal("vmess_z", NodeSchema.FormProtocol("vmess"));
        Assert.Equal("vless", NodeSchema.WireProtocol(NodeSchema.FormProtocol("vless")));
        Assert.True(NodeSchema.Supports("vmess"));
        Assert.False(NodeSchema.Supports("vmess_unknown"));
    }
}
