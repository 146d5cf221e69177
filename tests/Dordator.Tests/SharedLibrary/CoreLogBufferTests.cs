using System.Text;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

public class CoreLogBufferTests
{
    const string Removed = "[Secret Removed]", Withheld = "[mihomo] log redaction timed out";
    static JsonObject J(string json) => JsonNode.Parse(json)!.AsObject();
    static string[] Messages(CoreLogBuffer buffer) => [.. buffer.Snapshot().Select(entry => entry.Message)];

    [Fact]
    public void ConfiguredSecretsAreMaskedLongestFirst()
    {
        var buffer = new CoreLogBuffer();
        var generation = buffer.ConfigurePrivacy(J("{\"proxies\":[{\"name\":\"n\",\"password\":\"abc\",\"uuid\":\"abc123\"}],\"Token\":[\"tk-9\"]}"));
        buffer.Append("dial n abc123 abc tk-9 failed: error", generation);
        var entry = Assert.Single(buffer.Snapshot());
        Assert.Equal("Error", entry.Level);
        Assert.Equal($"dial n {Removed} {Removed} {Removed} failed: error", entry.Message);
    }

    [Theory]
    [InlineData("authorization: bearer abc.def", "authorization: bearer " + Removed)]
    [InlineData("authorization: basic xyz", "authorization: " + Removed + " xyz")]
    [InlineData("Authorization: Bearer abc.def", "Authorization: Bearer " + Removed)]
    [InlineData("dial https://user:pw@example.com", "dial https://user:" + Removed + "example.com")]
    [InlineData("GET /api/v1/users?x=1", "GET /api/" + Removed + "?x=1")]
    [InlineData("get ?a=1&x-authorization-id=k&b=2", "get ?a=1&x-authorization-id=" + Removed + "&b=2")]
    [InlineData("cookie=abc; other", "cookie=" + Removed + "; other")]
    [InlineData("{'password': 'hunter2', n: 1}", "{'password': '" + Removed + "', n: 1}")]
    [InlineData("w/url w/ abc", "w/url" + Removed)]
    [InlineData("run --token abc -v", "run --token " + Removed + " -v")]
    [InlineData("get /sub?x&url=u&y", "get /sub?x&url=" + Removed + "&y")]
    public void EachRedactionRuleRemovesOnlyTheSecret(string line, string expected) =>
        Assert.Equal(expected, CoreLogPrivacy.Redact(line));

    [Fact]
    public void RedactionDropsControlCharactersAndBoundsLength()
    {
        Assert.Equal("a\tbc", CoreLogPrivacy.Redact("a\tb\u001b\nc"));
        // Dots keep every pattern linear, so no match runs into the 50 ms timeout.
        Assert.Equal(new string('.', 4096) + "...", CoreLogPrivacy.Redact(new string('.', 5000)));
        Assert.Equal("[mihomo] log record exceeded the bounded parser", CoreLogPrivacy.Redact(new string('x', 16 * 1024 + 1)));
    }

    [Theory]
    [InlineData("FATAL: warning", "Error")]
    [InlineData("a warning about debug", "Warning")]
    [InlineData("[DEBUG] x", "Debug")]
    [InlineData("started", "Information")]
    public void TheLevelIsInferredFromTheRawLine(string line, string level)
    {
        var buffer = new CoreLogBuffer();
        buffer.Append(line);
        Assert.Equal(level, Assert.Single(buffer.Snapshot()).Level);
    }

    [Fact]
    public void PrivateKeyBlocksAreWithheldThroughTheirEndLine()
    {
        var buffer = new CoreLogBuffer();
        foreach (var line in new[] { "-----BEGIN EC PRIVATE KEY-----", "MHcCAQEE", "-----END EC PRIVATE KEY-----", "after", " " }) buffer.Append(line);
        Assert.Equal([Withheld, Withheld, Withheld, "after"], Messages(buffer));
    }

    [Fact]
    public void StaleGenerationsAreDroppedAndOnlyAContinuedSessionKeepsOldSecrets()
    {
        var buffer = new CoreLogBuffer();
        var first = buffer.ConfigurePrivacy(J("{\"secret\":\"one-secret\"}"));
        var second = buffer.ConfigurePrivacy(J("{\"key\":\"two-secret\"}"), newSession: false);
        Assert.Equal(first, second);
        var third = buffer.ConfigurePrivacy(J("{\"passwd\":\"three-secret\"}"));
        buffer.Append("one-secret", second);
        buffer.Append("one-secret two-secret three-secret", third);
        buffer.ForgetConfiguration();
        buffer.Append("late", third);
        buffer.Append("three-secret");
        Assert.Equal(["one-secret two-secret " + Removed, "three-secret"], Messages(buffer));
    }

    [Fact]
    public void TooManySecretsWithholdEveryLineUntilForgotten()
    {
        var buffer = new CoreLogBuffer();
        var generation = buffer.ConfigurePrivacy(new JsonObject { ["token"] = new JsonArray([.. Enumerable.Range(0, 4097).Select(i => (JsonNode)$"t{i}")]) });
        buffer.Append("plain", generation);
        buffer.ForgetConfiguration();
        buffer.Append("plain");
        Assert.Equal([Withheld, "plain"], Messages(buffer));
    }

    [Fact]
    public void TheOldestEntriesAreEvictedAtEitherBound()
    {
        var buffer = new CoreLogBuffer();
        for (var i = 0; i <= CoreLogBuffer.MaximumEntries; i++) buffer.Append($"line {i}");
        Assert.Equal(CoreLogBuffer.MaximumEntries, buffer.Snapshot().Length);
        Assert.Equal("line 1", buffer.Snapshot()[0].Message);
        buffer.Clear();
        for (var i = 0; i < 40; i++) buffer.Append(i.ToString("D2") + new string('.', 4094));
        var kept = Messages(buffer);
        // A line whose redaction overruns its time limit on a busy machine is kept as a short
        // marker, so the test fixes the character bound rather than the count.
        Assert.InRange(kept.Sum(m => m.Length), CoreLogBuffer.MaximumCharacters - 4096 + 1, CoreLogBuffer.MaximumCharacters);
        Assert.True(kept.Length < 40);
    }

    [Fact]
    public async Task APumpedStreamIsSplitIntoLinesWithKeyMaterialWithheld()
    {
        var lines = new List<string>();
        byte[] data = [.. Encoding.UTF8.GetBytes("one\r\n-----BEGIN PRIVATE KEY-----\nabc\n-----END PRIVATE KEY-----\nt"), 0xFF, .. "wo"u8];
        await CoreLogBuffer.PumpAsync(new MemoryStream(data), lines.Add);
        Assert.Equal(["one", "[redacted: signature key material]", "[redacted: signature key material]", "[redacted: signature key material]", "t\uFFFDwo"], lines);
    }

    [Fact]
    public async Task AfterAnOversizedLineTheStreamReportsLostContext()
    {
        var lines = new List<string>();
        await CoreLogBuffer.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes("a\n" + new string('x', 16 * 1024 + 1) + "\nb\n")), lines.Add);
        Assert.Equal(["a", "[mihomo] earlier oversized log context was lost", "[mihomo] earlier oversized log context was lost"], lines);
    }
}
