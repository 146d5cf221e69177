using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Runtime;

// What the selected profile's nodes are, as the controller builds them for the snapshot and the
// node editor. Selecting a profile needs the profiles the startup load reads through DPAPI, so the
// controller's publishing itself has no test here (see README, Tests on Linux); each profile is
// read back from its saved form as the store reads it.
public class ProfileNodePublishingTests
{
    static StoredProfile Saved(string name, string content) => ProfileOptionsCodec.ReadLocal(JsonSerializer.SerializeToNode(
        new StoredProfile(Guid.NewGuid().ToString(), name, content, "", false, null!, DateTimeOffset.UtcNow))!.AsObject());

    static string Nodes(params string[] names) =>
        "proxies:\n" + string.Concat(names.Select(n => $"  - {{name: {n}, type: http, server: example.com, port: 1}}\n"));

    // Without a connection the snapshot's targets and rows are the profile's inventory built
    // offline (ClientController.SnapshotInventory.cs), and whether it has HTTP node sources, which
    // the view needs before it offers a provider refresh, is the profile's own.
    [Fact]
    public void TheOfflineInventoryIsTheProfilesNodesUnderItsTerminalGroup()
    {
        var settings = new ClientSettings();
        var home = Saved("Home", Nodes("a", "b"));
        var inventory = OfflineNodeInventory.Build(home, settings, new Dictionary<string, string>());
        Assert.Equal(OfflineNodeInventory.EffectiveRevision(home, settings), inventory.Metadata.EffectiveRevision);
        Assert.Equal(["a", "b"], inventory.Metadata.Targets.Select(t => t.Name));
        Assert.Equal(["DIRECT", "REJECT", "a", "b"], inventory.Rows.Select(n => n.Name));
        Assert.Equal(Assert.Single(inventory.Grouping.Groups).Name, inventory.Rows[2].Group);
        Assert.False(ProfilePreparation.HasHttpNodeSources(home, settings));
        var remote = Saved("Remote", Nodes("c") + "proxy-providers:\n  remote: {type: http, url: \"https://example.com/p.yaml\", path: ./p.yaml}\n");
        Assert.True(ProfilePreparation.HasHttpNodeSources(remote, settings));
    }

    // The node editor lists the profile's outbounds, as its load reads them (see README, Known limits).
    [Fact]
    public void TheNodeEditorListsTheProfilesOutbounds()
    {
        var home = Saved("Home", Nodes("a") + "outbounds:\n  - {tag: b, type: http, server: example.com, server_port: 1}\n");
        Assert.Equal(["b"], ConfigurationEditing.EditableNodes(ProfilePreparation.ParseImport(home.Content)).Select(n => n.Name));
    }
}
