using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Runtime;

// The profile refresh jobs (Update, Update all and its automatic tick, and their cancel) need the
// profiles the startup load reads through DPAPI, so they have no test here (see README, Tests on
// Linux). What stays is folder sync's merge, which brings another device's profiles in.
public class ProfileRefreshTests
{
    const string Yaml = "proxies:\n  - {name: a, type: http, server: 127.0.0.1, port: 1}\n";

    // Another device's profile is matched to the decoded one by its id in any form, and goes on to
    // the save check, whose configuration policy (a hidden-string stand-in) refuses every key here.
    [Fact]
    public void FolderSyncMergeTakesAnotherDevicesProfileOnToTheSaveCheck()
    {
        var remote = FolderSyncArchive.Decode(System.Text.Encoding.UTF8.GetBytes($$"""
            {"version":2,"device_id":"{{Guid.NewGuid()}}","saved_at":0,"profiles":[{"dordator_record_uuid":"{{Guid.NewGuid()}}",
            "name":"remote","config_yaml":{{System.Text.Json.JsonSerializer.Serialize(Yaml)}},"modified_at_swift":1}]}
            """));
        var error = Assert.Throws<InvalidDataException>(() => FolderSyncArchive.Merge([], null, new ClientSettings(),
            new RewriteSettings(), [remote], Guid.NewGuid().ToString(), 0, false));
        Assert.Contains(nameof(ProfilePreparation.ValidateForSave), error.StackTrace);
    }

    // A conflict copy, taken from another device's snapshot with no transform or download options,
    // keeps its lineage in the metadata that the last merge stored; the next merge reads it back
    // and goes on to the save check.
    [Fact]
    public void FolderSyncMergeReadsTheLineageItStoredForAConflictCopy()
    {
        var id = Guid.NewGuid().ToString();
        var metadata = $$"""
            {"sync_metadata_sha256":{"profile_id":"{{id}}","origin_id":"{{Guid.NewGuid()}}","original_name":"original"},
            "dordator_record_uuid":"{{id}}","name":"copy","config_yaml":{{System.Text.Json.JsonSerializer.Serialize(Yaml)}},"modified_at_swift":1}
            """;
        var local = new StoredProfile(id, "copy", Yaml, null!, false, null!, DateTimeOffset.UnixEpoch) { PublicSyncMetadataJson = metadata, ProfileTransform = null!, SubscriptionDownload = null! };
        var error = Assert.Throws<InvalidDataException>(() => FolderSyncArchive.Merge([local], null, new ClientSettings(),
            new RewriteSettings(), [], Guid.NewGuid().ToString(), 0, false));
        Assert.Contains(nameof(ProfilePreparation.ValidateForSave), error.StackTrace);
    }
}
