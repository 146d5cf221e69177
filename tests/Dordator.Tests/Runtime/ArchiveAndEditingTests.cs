/*
 * Round-trips and validates the client's stored formats and configuration edits: FolderSyncArchive
 * snapshots, PortableProfileArchive exports, node deletion and DNS in ConfigurationEditing, chain
 * loop detection and the semantic projection. Each test builds a small JSON tree or record, runs
 * one static helper, and checks both the result and that malformed input raises
 * InvalidDataException.
 */
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Runtime;

public class ArchiveAndEditingTests
{
    static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();
    /// <summary>
    /// Serialises a node to UTF-8 JSON, the byte form the Decode methods read.
    /// </summary>
    static byte[] Bytes(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

    [Fact]
    public void FolderSnapshotIsWrittenAndReadBack()
    {
        var snapshot = new FolderSyncArchive.Snapshot(3, FolderSyncArchive.Id(Guid.NewGuid().ToString()), 100, [], [], [], []);
        // Equivalent compares the content, since decoding produces a new instance.
        Assert.True(FolderSyncArchive.Equivalent(snapshot, FolderSyncArchive.Decode(FolderSyncArchive.Encode(snapshot))));
        var root = JsonNode.Parse(FolderSyncArchive.Encode(snapshot))!.AsObject();
        // Each change alone must make Decode refuse: another version, an unknown key, an extra
        // legacy field, or a missing format.
        foreach (var change in new Action<JsonObject>[] { r => r["version"] = 9, r => r["extra"] = 1, r => r["legacy_sha256"] = "zz", r => r.Remove("format") })
        {
            // Each change works on a deep copy, so it starts from the unchanged encoding.
            var copy = (JsonObject)root.DeepClone(); change(copy);
            Assert.Throws<InvalidDataException>(() => FolderSyncArchive.Decode(Bytes(copy)));
        }
    }

    [Fact]
    public void DeletedNodeLeavesItsGroupsUnlessOneWouldBeEmpty()
    {
        var root = Json("""{"outbounds":[{"tag":"a","type":"http"},{"tag":"b","type":"http"}],"endpoints":[{"tag":"G","outbounds":["a","b"]}]}""");
        // Deleting "a" takes it out of group G, leaving ["b"].
        var result = ConfigurationEditing.DeleteNode(root, "a");
        Assert.Equal(["b"], result["endpoints"]![0]!["outbounds"]!.AsArray().Select(n => n!.GetValue<string>()));
        // The input still has both outbounds: DeleteNode returns a new tree and leaves its
        // argument unchanged.
        Assert.Equal(2, root["outbounds"]!.AsArray().Count);
        // Deleting "b" as well would leave G empty, so it is refused; an unknown tag is refused
        // too.
        Assert.Throws<InvalidDataException>(() => ConfigurationEditing.DeleteNode(result, "b"));
        Assert.Throws<InvalidDataException>(() => ConfigurationEditing.DeleteNode(root, "nope"));
        // The tag DIRECT is refused for a node, and so is a server port above 65535.
        Assert.Throws<InvalidDataException>(() => ConfigurationEditing.ParseNode("""{"tag":"DIRECT","type":"http"}"""));
        Assert.Throws<InvalidDataException>(() => ConfigurationEditing.ParseNode("""{"tag":"n","type":"http","server":"h","server_port":70000}"""));
    }

    [Fact]
    public void DnsSettingsReplaceTheNameserversAndBadServersAreRefused()
    {
        var root = new JsonObject();
        // The Dns text sets ipv6 to false, DnsMode becomes enhanced-mode, and the nameserver list
        // holds only the one server given.
        ConfigurationEditing.ApplyDns(root, new ClientSettings { Dns = "ipv6: false", DnsEnabled = true, DnsMode = "fake-ip", DnsNameservers = "223.5.5.5" }, managed: false);
        Assert.False(root["dns"]!["ipv6"]!.GetValue<bool>());
        Assert.Equal("fake-ip", root["dns"]!["enhanced-mode"]!.GetValue<string>());
        Assert.Single(root["dns"]!["nameserver"]!.AsArray());
        Assert.Throws<InvalidDataException>(() => ConfigurationEditing.ApplyDns(new JsonObject(), new ClientSettings { DnsEnabled = true, DnsNameservers = "not a server" }, managed: false));
    }

    [Fact]
    public void ChainLoopsAreFoundOnlyAmongTheirMembers()
    {
        ProfileChainItem Rule(string entry, string exit) => new(entry, exit, true, "");
        // a→b→c→b loops through b and c only; a leads into the loop but is not part of it. The x/y
        // pair makes no loop because the x rule is disabled.
        var cyclic = ChainNodeReferences.CyclicEntries([Rule("a", "b"), Rule("b", "c"), Rule("c", "b"), Rule("x", "y") with { IsEnabled = false }, Rule("y", "x")]);
        // Sorted by name so the check does not depend on the order CyclicEntries returns.
        Assert.Equal([new ChainExitChoice("b"), new ChainExitChoice("c")], cyclic.OrderBy(c => c.Name));
    }
    [Fact]
    public void ExportedProfilesImportAgain()
    {
        var profile = new StoredProfile(Guid.NewGuid().ToString("N"), "mine", "proxies:\n  - {name: a, type: http, server: 127.0.0.1, port: 1}\n", "https://example.com/s.yaml", false, null!, DateTimeOffset.UnixEpoch)
        {
            // Without options: their wire keys are hidden strings, whose stand-ins differ between writer and reader.
            ProfileTransform = null!, SubscriptionDownload = null!
        };
        // Encoded as a plain export (backup false), then decoded.
        var archive = PortableProfileArchive.Decode(PortableProfileArchive.Encode([profile], new ClientSettings(), new RewriteSettings(), backup: false));
        var back = Assert.Single(archive.Profiles);
        Assert.Equal((profile.Id, profile.Name, profile.Content, profile.SourceUrl, profile.UpdatedAt), (back.Id, back.Name, back.Content, back.SourceUrl, back.UpdatedAt));
        // A repeated "kind" key is refused instead of one value silently winning.
        Assert.Throws<InvalidDataException>(() => PortableProfileArchive.Decode(Encoding.UTF8.GetBytes("""{"kind":"export","kind":"backup"}""")));
    }

    [Fact]
    public void ProjectionRefusesWhatTheCoreCannotRunAndLeavesTheCallersTreeAlone()
    {
        // A member under JsonFields.Ac with the unsupported type "other".
        var unsupported = new JsonObject { [JsonFields.Ac] = new JsonObject { ["p"] = new JsonObject { [JsonFields.Type] = "other" } } };
        Assert.Throws<InvalidDataException>(() => ConfigurationSemanticValidation.Project(unsupported));
        // After refusing, Project has left the caller's tree as it was.
        Assert.Equal("other", unsupported[JsonFields.Ac]!["p"]![JsonFields.Type]!.GetValue<string>());
        // An array where an object is expected is refused as well.
        Assert.Throws<InvalidDataException>(() => ConfigurationSemanticValidation.Project(new JsonObject { [JsonFields.Ac] = new JsonArray() }));
    }
}
