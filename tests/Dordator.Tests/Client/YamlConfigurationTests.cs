/*
 * Tests the YAML reader and the JSON-first profile parser: scalar typing, merge keys, aliases,
 * rejected shapes and the nesting and expansion budgets, every failure surfacing as
 * InvalidDataException.
 */
using Dordator.Client.Runtime;

namespace Dordator.Tests.Client;

public class YamlConfigurationTests
{
    [Fact]
    public void ScalarsAreTypedUnlessQuotedAndMergesYieldToExplicitKeys()
    {
        // One document exercising anchors on mappings and on a scalar, null, quoted scalars, a
        // number too big for an integer, merge lists and a quoted key spelled like a merge.
        var root = YamlConfigurationReader.Parse("""
            base: &b {port: 1, name: x}
            extra: &e {mode: rule}
            key: &k name
            n: ~
            q: "true"
            s: '7'
            big: 99999999999999999999
            m:
              <<: [*b, *e]
              name: own
            one: {<<: *b}
            "<<": plain
            aliased: {*k : 3}
            """);
        // The explicit name wins over merged ones; the mapping's own keys come first and merged
        // keys follow in merge order.
        Assert.Equal("""{"name":"own","port":1,"mode":"rule"}""", root["m"]!.ToJsonString());
        Assert.Equal("""{"port":1,"name":"x"}""", root["one"]!.ToJsonString());
        // An alias used as a key resolves to the anchored scalar name.
        Assert.Equal("""{"name":3}""", root["aliased"]!.ToJsonString());
        // Quoted scalars stay strings, the oversized number stays text, and a quoted << is an
        // ordinary key.
        Assert.Equal(("true", "7", "99999999999999999999", "plain"),
            (root["q"]!.GetValue<string>(), root["s"]!.GetValue<string>(), root["big"]!.GetValue<string>(), root["<<"]!.GetValue<string>()));
        // A ~ value is JSON null, but its key is kept.
        Assert.Null(root["n"]);
        Assert.True(root.ContainsKey("n"));
    }

    [Fact]
    public void ConfigurationTextIsJsonFirstThenYaml()
    {
        Assert.Equal(1, ProfileRepository.Parse("""{"a":1}""")["a"]!.GetValue<long>());
        // Text that is not JSON is read as YAML; blank text is refused.
        Assert.Equal("rule", ProfileRepository.Parse("{mode: rule}")["mode"]!.GetValue<string>());
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Parse("  "));
    }

    [Theory]
    [InlineData("- a")] // sequence root
    [InlineData("a: 1\n---\nb: 2")] // two documents
    [InlineData("a: 1\na: 2")] // duplicate key, refused by the YAML parser itself
    [InlineData("? [a]\n: 1")] // collection key
    [InlineData("s: &s [1]\nm: {*s : 1}")] // alias key naming a collection
    [InlineData("a: {<<: 1}")] // scalar merge source
    [InlineData("a: {<<: [1]}")] // scalar in a merge list
    [InlineData("a: &x [*x]")] // alias of its own ancestor
    public void MalformedYamlIsRefused(string text) =>
        Assert.Throws<InvalidDataException>(() => YamlConfigurationReader.Parse(text));

    [Fact]
    public void DeepNestingAndAliasExpansionStopAtTheirBudgets()
    {
        // Forty nested flow sequences exceed the nesting budget.
        Assert.Throws<InvalidDataException>(() => YamlConfigurationReader.Parse("a: " + new string('[', 40) + new string(']', 40)));
        // Seven levels, each repeating the previous one ten times, would expand to ten million
        // scalars, past the alias budget.
        var laughs = "l0: &l0 [x, x, x, x, x, x, x, x, x, x]\n" + string.Join("\n",
            Enumerable.Range(1, 6).Select(i => $"l{i}: &l{i} [{string.Join(", ", Enumerable.Repeat($"*l{i - 1}", 10))}]"));
        Assert.Throws<InvalidDataException>(() => YamlConfigurationReader.Parse(laughs));
        // Two aliases of one 9 MB scalar stay within the materialized budget but not the output limit.
        Assert.Throws<InvalidDataException>(() => YamlConfigurationReader.Parse($"a: &a {new string('x', 9 << 20)}\nb: *a"));
    }
}
