using Dordator.Client.Runtime;

namespace Dordator.Tests.ManualImport;

// The share-link path itself is not exercised here: the project's link parser validates
// against hidden-string names (stand-ins), so no link reads on this machine.
public class ManualImportTests
{
    [Fact]
    public void TextWithNoReadableLinkIsRefusedNamingTheFirstBadLine()
    {
        var error = Assert.Throws<InvalidDataException>(() => ProfilePreparation.ParseManualImport("# pasted\nnot-a-link://x\nbroken://y"));
        Assert.Contains("2", error.Message);
    }

    [Fact]
    public void AProfileBodyIsReadStrictlyAndItsNodesCounted()
    {
        var draft = ProfilePreparation.ParseManualImport("proxies:\n  - {name: a, type: trojan, server: example.com, port: 443, password: p}\n");

        Assert.Equal(1, draft.Summary.ImportedNodeCount);
        Assert.Equal(0, draft.Summary.RejectedLineCount);
        Assert.False(draft.Summary.DecodedBase64);
        Assert.Empty(ProfilePreparation.ImportWarnings(draft));
    }
}
