/*
 * Tests how user routing settings are read, written and merged into a profile held as JSON nodes.
 * Custom rules are text lines, each possibly disabled or a comment, checked against the profile's
 * proxies, groups and rule providers and placed ahead of the profile's own rules. Template,
 * override and custom group settings are applied through a parse delegate taken from the profile
 * repository; standalone validation, import of missing groups and the overlay key check come last.
 * The shared profile has proxies n1 and n2, group P and the rule MATCH,P.
 */
using System.Text.Json.Nodes;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Client;

public class RoutingRulesTests
{
    private static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();
    /// <summary>
    /// Reads a JSON array of strings; a null or non-array node throws.
    /// </summary>
    private static string[] Texts(JsonNode? array) => [.. array!.AsArray().Select(n => n!.GetValue<string>())];

    /// <summary>
    /// Shared across tests and left unchanged by the code under test, as the later check on its
    /// rules confirms.
    /// </summary>
    private static readonly JsonObject Profile = Json("""
        {"proxies":[{"name":"n1"},{"name":"n2"}],
         "proxy-groups":[{"name":"P","type":"select","proxies":["n1","DIRECT"]}],
         "rules":["MATCH,P"]}
        """);

    [Fact]
    public void DisabledRulesAndCommentsSurviveAWriteAndRead()
    {
        // Mixes CRLF, a blank line, an indented comment and a disabled rule written with its
        // marker prefix.
        var rules = CustomRoutingRules.Read("DOMAIN,a.example,P\r\n\n # note \n# relaydesk-disabled: DOMAIN,b.example,P");
        // The blank line is dropped, leaving three entries; the comment and the disabled rule are
        // both not enabled.
        Assert.Equal([true, false, false], rules.Select(r => r.IsEnabled));
        Assert.True(rules[1].IsComment);
        // A disabled rule keeps only its rule text, without the marker.
        Assert.Equal("DOMAIN,b.example,P", rules[2].Text);
        var text = CustomRoutingRules.Write(rules);
        // Writing uses LF, trims the comment and rebuilds the marker, so reading the output gives
        // equal entries.
        Assert.Equal("DOMAIN,a.example,P\n# note\n# relaydesk-disabled: DOMAIN,b.example,P", text);
        Assert.Equal(rules, CustomRoutingRules.Read(text));
    }

    [Fact]
    public void MadeRulesCheckTheirValueByType()
    {
        // The value is trimmed before the rule text is built.
        Assert.Equal("DOMAIN-SUFFIX,a.example,P", CustomRoutingRules.Make("DOMAIN-SUFFIX", " a.example ", "P").Text);
        Assert.Equal("IP-CIDR,10.0.0.0/8,DIRECT", CustomRoutingRules.Make("IP-CIDR", "10.0.0.0/8", "DIRECT").Text);
        // Refused: a comma in the target, a port list, a URL where a domain is expected, an
        // IP-CIDR address without prefix length, and MATCH, which takes no value here.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.Make("DOMAIN", "a.example", "P,Q"));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.Make("DST-PORT", "80,443", "P"));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.Make("DOMAIN", "https://a.example", "P"));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.Make("IP-CIDR", "10.0.0.1", "P"));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.Make("MATCH", "x", "P"));
    }

    [Fact]
    public void CustomRulesGoFirstWithGlobalMappedToTheDefaultTarget()
    {
        // GLOBAL as a target becomes the profile's default group P; the disabled rule is left out,
        // so its unknown target is not checked; options after the target are kept.
        var output = CustomRoutingRules.ApplyRules(Profile, "DOMAIN,a.example,GLOBAL\n# relaydesk-disabled: DOMAIN,b.example,Nope\nIP-CIDR,10.0.0.0/8,n2,no-resolve", managed: false);
        // Custom rules come before the profile's MATCH rule.
        Assert.Equal(["DOMAIN,a.example,P", "IP-CIDR,10.0.0.0/8,n2,no-resolve", "MATCH,P"], Texts(output["rules"]));
        // The input profile's rules array is left as it was.
        Assert.Equal(["MATCH,P"], Texts(Profile["rules"]));
        // A rules field that is not an array is refused.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyRules(Json("""{"rules":"MATCH,DIRECT"}"""), "DOMAIN,a.example,DIRECT", managed: false));
    }

    [Fact]
    public void ARuleSetRuleNamesAProviderAndAPolicy()
    {
        var profile = Json("""{"proxies":[{"name":"n1"}],"rule-providers":{"ads":{}},"rules":["MATCH,n1"]}""");
        // A RULE-SET rule must name a key under rule-providers and a known policy; REJECT is
        // accepted as built in.
        Assert.Equal(["RULE-SET,ads,REJECT", "MATCH,n1"], Texts(CustomRoutingRules.ApplyRules(profile, "RULE-SET,ads,REJECT", managed: false)["rules"]));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyRules(profile, "RULE-SET,nothing,n1", managed: false));
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyRules(profile, "RULE-SET,ads,Nope", managed: false));
    }

    [Theory]
    [InlineData("DOMAIN,a.example,Nope")] // unknown target
    [InlineData("DOMAIN,a.example")] // no target
    public void RuleWithoutAKnownTargetIsRefused(string rule) =>
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyRules(Profile, rule, managed: false));

    [Fact]
    public void TemplateGroupsAreFilledFromTheSubscription()
    {
        // The template has its own proxy t, a group listing t and the unknown Ghost, a relay group
        // with no members and a filtered group; the override sets mode.
        var settings = new ClientSettings
        {
            TemplateContent = """
                proxies: [{name: t}]
                proxy-groups:
                  - {name: Auto, type: select, proxies: [t, Ghost]}
                  - {name: Chain, type: relay}
                  - {name: Filtered, type: select, include-filter: n1}
                rules: ["MATCH,Auto"]
                """,
            ConfigOverride = "mode: global",
        };
        var output = CustomRoutingRules.ApplyTemplateAndGroups(Profile, settings, managed: false, ProfileRepository.Parse);
        var groups = output["proxy-groups"]!.AsArray();
        // The first group's members are replaced by the subscription's proxies plus DIRECT, so t
        // and Ghost are gone.
        Assert.Equal(["n1", "n2", "DIRECT"], Texts(groups[0]!["proxies"]));
        // The relay group gets the proxies without DIRECT.
        Assert.Equal(["n1", "n2"], Texts(groups[1]!["proxies"]));
        // A group with include-filter is given include-all.
        Assert.True(groups[2]!["include-all"]!.GetValue<bool>());
        // The output's proxies are the subscription's, not the template's.
        Assert.Equal(["n1", "n2"], output["proxies"]!.AsArray().Select(p => p!["name"]!.GetValue<string>()));
        // The override sets mode while the template's rules are kept.
        Assert.Equal(("global", "MATCH,Auto"), (output["mode"]!.GetValue<string>(), output["rules"]![0]!.GetValue<string>()));
        // A managed profile takes neither template nor override.
        Assert.Equal(Profile.ToJsonString(), CustomRoutingRules.ApplyTemplateAndGroups(Profile, settings, managed: true, ProfileRepository.Parse).ToJsonString());
    }

    // A filtered group takes in everything, so the subscription's providers go with it.
    [Fact]
    public void AFilteredTemplateGroupKeepsTheSubscriptionsProviders()
    {
        // The subscription has one proxy and one proxy provider named feed.
        var subscription = Json("""{"proxies":[{"name":"n1"}],"proxy-providers":{"feed":{"type":"http","url":"https://feed.example/"}}}""");
        var settings = new ClientSettings { TemplateContent = "proxy-groups:\n  - {name: Filtered, type: select, include-filter: n1}\nrules: [\"MATCH,Filtered\"]" };
        var output = CustomRoutingRules.ApplyTemplateAndGroups(subscription, settings, managed: false, ProfileRepository.Parse);
        Assert.Equal(["feed"], output["proxy-providers"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public void TemplateWithoutGroupsOrRulesGetsOneCatchAllGroup()
    {
        // A template with neither groups nor rules gets a single group of all proxies plus DIRECT
        // and one MATCH rule pointing at it.
        var output = CustomRoutingRules.ApplyTemplateAndGroups(Profile, new ClientSettings { TemplateContent = "mode: rule" }, managed: false, ProfileRepository.Parse);
        var group = output["proxy-groups"]![0]!;
        Assert.Equal(["n1", "n2", "DIRECT"], Texts(group["proxies"]));
        Assert.Equal(["MATCH," + group["name"]!.GetValue<string>()], Texts(output["rules"]));
        // An empty profile has no proxies to fill that group and is refused.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyTemplateAndGroups(Json("{}"), new ClientSettings { TemplateContent = "mode: rule" }, managed: false, ProfileRepository.Parse));
    }

    [Fact]
    public void CustomGroupsReplaceTheProfilesGroups()
    {
        // Custom groups are applied even when managed is true, replacing group P.
        var output = CustomRoutingRules.ApplyTemplateAndGroups(Profile, new ClientSettings { CustomProxyGroups = "- {name: G, type: select, proxies: [n2]}" }, managed: true, ProfileRepository.Parse);
        Assert.Equal("G", Assert.Single(output["proxy-groups"]!.AsArray())!["name"]!.GetValue<string>());
    }

    /// <summary>
    /// Each case pairs custom groups with an override, exactly one of the two invalid.
    /// </summary>
    [Theory]
    [InlineData("", "mixed_port: 1")] // override of a client setting, under another spelling
    [InlineData("", "[1]")] // override that is no mapping
    [InlineData("""[{"name":"A","proxies":["B"]},{"name":"B","proxies":["A"]}]""", "")] // cycle
    [InlineData("""[{"name":"A","proxies":["Nope"]}]""", "")] // unknown member
    [InlineData("""[{"name":"n1","proxies":["DIRECT"]}]""", "")] // name taken by a proxy
    [InlineData("""[{"name":"A","proxies":"n1"}]""", "")] // members not a list
    [InlineData("""{"name":"A"}""", "")] // groups not a list
    public void InvalidGroupsAndOverridesAreRefused(string groups, string overlay) =>
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ApplyTemplateAndGroups(Profile,
            new ClientSettings { CustomProxyGroups = groups, ConfigOverride = overlay }, managed: false, ProfileRepository.Parse));

    [Fact]
    public void SettingsAloneAreCheckedWithoutResolvingMembers()
    {
        // Without a profile, unknown members and rule targets are accepted; only checks that need
        // no profile remain.
        CustomRoutingRules.ValidateWithoutProfile(new ClientSettings { CustomRules = "DOMAIN,a.example,Anything", CustomProxyGroups = """[{"name":"A","proxies":["Nope"]}]""" }, ProfileRepository.Parse);
        // A rule with no target is still refused.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ValidateWithoutProfile(new ClientSettings { CustomRules = "DOMAIN,a.example" }, ProfileRepository.Parse));
        // A group naming itself is a cycle found without any profile.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.ValidateWithoutProfile(
            new ClientSettings { CustomProxyGroups = """[{"name":"A","proxies":["A"]}]""" }, ProfileRepository.Parse));
    }

    [Fact]
    public void ImportAddsOnlyGroupsTheProfileLacks()
    {
        // The returned list holds P and New; DIRECT is skipped as built in.
        var added = CustomRoutingRules.AddMissingImportGroups(Profile, "- {name: P}\n- {name: DIRECT}\n- {name: New, type: select}");
        Assert.Equal(["P", "New"], added!.Select(g => g!["name"]!.GetValue<string>()));
        // When nothing is new the result is null rather than an unchanged list.
        Assert.Null(CustomRoutingRules.AddMissingImportGroups(Profile, "[{\"name\":\"P\"}]"));
    }

    [Fact]
    public void SubscriptionOverlayMayNotSetClientSettings()
    {
        CustomRoutingRules.CheckSubscriptionOverlayKeys(Json("""{"mode":"rule"}"""));
        // Client-setting keys are matched regardless of case.
        Assert.Throws<InvalidDataException>(() => CustomRoutingRules.CheckSubscriptionOverlayKeys(Json("""{"Mixed_Port":1}""")));
    }
}
