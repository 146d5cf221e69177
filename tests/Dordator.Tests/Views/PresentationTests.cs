/*
 * Tests for the client's presentation helpers: which node group leads in each mode, how a group's
 * selection is walked to a leaf and its members ordered, how a checked coupon matches a plan, how
 * the refresh button is labelled, and when account announcements are fetched and shown. Each test
 * builds its inputs directly as NodeGroupItem records, a parsed JSON inventory or snapshots, and
 * checks the static helpers' results. The announcement tests give AnnouncementPresentation a
 * snapshot function and a fetch delegate, then await its Pending task before reading what it
 * shows.
 */
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public class PresentationTests
{
    /// <summary>
    /// The arguments are name, kind, selected member, then members; the selected name need not be
    /// among the members, which the walk tests rely on.
    /// </summary>
    private static NodeGroupItem Group(string name, string kind, string selected, params string[] members) => new(name, kind, selected, members);

    [Fact]
    public void ModeDecidesWhichGroupLeadsAndWhatItSelects()
    {
        // GLOBAL selects Proxy, Proxy selects Auto and Auto selects n1, the chain the selection
        // checks below end on.
        NodeGroupItem global = Group("GLOBAL", "Selector", "Proxy", "Proxy", "DIRECT"), proxy = Group("Proxy", "select", "Auto", "Auto", "n2"),
            auto = Group("Auto", "URLTest", "n1", "n1", "n2"), other = Group("Other", "select", "n2", "n2");
        // Proxy and Other are the rule targets and Proxy is the terminal target.
        var state = new NodeGroupState([global, proxy, auto, other], ["Proxy", "Other"], "Proxy");
        var rule = NodeGroupPresentation.Create(state, "rule", "");
        Assert.Equal(("Proxy", false), (rule.Primary.Name, rule.Choices.Any(x => x.Name == "GLOBAL")));
        Assert.Equal(["GLOBAL", "Auto", "Other"], rule.OtherGroups.Select(x => x.Name));
        // A group named by the caller leads in rule mode instead of the terminal target.
        Assert.Equal("Other", NodeGroupPresentation.Create(state, "rule", "Other").Primary.Name);
        // In global mode GLOBAL leads, with one choice and no other groups, even though Other is
        // named.
        var all = NodeGroupPresentation.Create(state, "global", "Other");
        Assert.Equal(("GLOBAL", 1, 0), (all.Primary.Name, all.Choices.Count, all.OtherGroups.Count));
        // Two rule targets and no terminal target leave the choice to the user.
        Assert.Null(NodeGroupPresentation.Create(state with { TerminalTarget = "" }, "rule", "").Primary);
        // The expected n1 is the end of the Proxy, Auto, n1 chain.
        Assert.Equal("n1", NodeGroupPresentation.CurrentSelection(state, "rule"));
        // Starting from GLOBAL, the walk ends at n1 and reports Auto as the group that chose it.
        Assert.Equal(("n1", "Auto", false), NodeGroupPresentation.SelectedLeaf(global, state.Groups));
    }

    // The core's inventory as the controller's node refresh reads it (members under "all"), with
    // the configuration that runs: its selector group comes with the members, in declared order.
    [Fact]
    public void ALiveInventoryGivesItsManualGroupWithItsMembers()
    {
        // The core lists Proxy's members as b, a while the configuration below declares a, b; the
        // test expects the declared order.
        var inventory = JsonNode.Parse("""{"Proxy":{"type":"Selector","now":"b","all":["b","a"]},"a":{"type":"Http"},"b":{"type":"Http"}}""")!.AsObject();
        var grouping = NodeGroupSnapshot.Create(inventory, """{"proxy-groups":[{"name":"Proxy","type":"select","proxies":["a","b"]}]}""", new HashSet<string>());
        var group = Assert.Single(grouping.Groups);
        Assert.Equal(("Proxy", "b", true), (group.Name, group.Selected, NodeGroupPresentation.IsManual(group.Kind)));
        Assert.Equal(["a", "b"], group.Members);
    }

    [Fact]
    public void SelectionWalkStopsAtCyclesAndForeignSelections()
    {
        // A and B select each other, so the walk gives null.
        NodeGroupItem a = Group("A", "select", "B", "B"), b = Group("B", "select", "A", "A");
        Assert.Null(NodeGroupPresentation.SelectedLeaf(a, [a, b]));
        // C selects x, which is not one of its members.
        Assert.Null(NodeGroupPresentation.SelectedLeaf(Group("C", "select", "x", "y"), []));
        Assert.Null(NodeGroupPresentation.SelectedLeaf(Group("D", "direct", "y", "y"), []));
        // The dictionary entry for C replaces its own selection x with y, a member, so the walk
        // succeeds.
        Assert.Equal(("y", "C", true), NodeGroupPresentation.SelectedLeaf(Group("C", "select", "x", "x", "y"), [],
            new Dictionary<string, string> { ["C"] = "y" }));
        // Declared as REJECT, Fall, n, Auto, the members come back as Auto, n, Fall, REJECT.
        Assert.Equal(["Auto", "n", "Fall", "REJECT"], NodeGroupPresentation.OrderedMembers(
            Group("P", "select", "n", "REJECT", "Fall", "n", "Auto"), [Group("Auto", "URLTest", "", "n"), Group("Fall", "fallback", "", "n")]));
    }

    [Fact]
    public void ACheckedCouponMatchesItsPlanByPeriodCode()
    {
        // The coupon matches on the plan id 7, the period code month_price and the code SAVE
        // passed in.
        var plan = new PlanItem("7", "Pro", "", "¥10", "Monthly") { PeriodCode = "month_price" };
        // The controller keeps a checked coupon under the period code it was checked for.
        Assert.True(PurchaseWindow.Matches(new CouponResult("7", "month_price", "SAVE", "Save", true, "", ""), plan, "SAVE"));
    }

    // With the "cancel" parameter the refresh presentation labels the button that toggles a
    // profile's refresh: cancel while it runs, refresh while the profile is idle.
    [Fact]
    public void AnIdleProfilesRefreshButtonOffersTheRefresh()
    {
        // The values are the profile id and the snapshot whose RefreshingProfileIds decide the
        // label.
        object Label(ClientSnapshot state) => new ProfileRefreshPresentation().Convert(["p", state], typeof(string), "cancel",
            System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(L.T(Dordator.Client.Localization.LanguageKeys.Refresh), Label(new ClientSnapshot()));
        Assert.Equal(L.T("action.cancel"), Label(new ClientSnapshot { RefreshingProfileIds = ["p"] }));
    }

    private static ClientSnapshot Signed(string account) => new()
    {
        IsInitialized = true, IsAuthenticated = true, IsAccountReady = true, QuickStartCompleted = true,
        AutomationAccountIdentity = account, AnnouncementServiceIdentity = "svc"
    };

    [Fact]
    public async Task StartupShowsTheAccountNoticesOnce()
    {
        var state = Signed("a");
        var fetches = 0;
        // fetches counts calls to the load delegate, so a second fetch would show up.
        using var presentation = new AnnouncementPresentation(() => state, _ => { fetches++; return Task.FromResult<IReadOnlyList<AnnouncementItem>>([new("T", "C")]); }, new AnnouncementStartupAttempt());
        presentation.AccountChanged(readyForAutomatic: true);
        await presentation.Pending;
        Assert.Equal((true, 1), (presentation.IsVisible, presentation.Notices.Count));
        // After Close, the same account's change neither shows the notices again nor fetches them.
        presentation.Close();
        presentation.AccountChanged(readyForAutomatic: true);
        await presentation.Pending;
        Assert.Equal((false, 1), (presentation.IsVisible, fetches));
    }

    [Fact]
    public async Task FailedOrOutdatedLoadsShowNothingStale()
    {
        var state = Signed("a");
        var gate = new TaskCompletionSource<IReadOnlyList<AnnouncementItem>>();
        using var presentation = new AnnouncementPresentation(() => state, _ => gate.Task, new AnnouncementStartupAttempt());
        presentation.Show();
        // The account changes before account a's load completes, so its result is dropped.
        state = Signed("b");
        gate.SetResult([new("Old", "account a")]);
        await presentation.Pending;
        Assert.Empty(presentation.Notices);
        // A failing automatic load leaves Error null; only the explicit Show sets it.
        using var failing = new AnnouncementPresentation(() => state, _ => throw new HttpRequestException(), new AnnouncementStartupAttempt());
        failing.AccountChanged(readyForAutomatic: true);
        await failing.Pending;
        Assert.Null(failing.Error);
        failing.Show();
        await failing.Pending;
        Assert.NotNull(failing.Error);
    }
}
