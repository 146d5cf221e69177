/*
 * Covers the client's pure policy rules, each fed hand-written JSON or settings and checked
 * against exact results: script notification parsing and its history copy, latency settings and
 * their scheduling, purchase intent and plan availability, commission amounts in cents,
 * notification activation arguments, subscription download routes and the choice of physical
 * network. A TimeProvider whose timestamp moves only when told lets the latency schedule be
 * advanced by exact minutes.
 */
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Client;

public class PolicyTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void ScriptNotificationIsReadAndItsHistoryCopyDropsSecrets()
    {
        // The source carries user info, a query and a fragment, and the body a line break, to see
        // what survives into the history copy.
        var notification = ScriptNotificationParser.Parse(Json("""
            {"version":1,"source":"https://user:pw@s.example/run?token=1#x","title":"Done","subtitle":"","body":"line\nnext","sound":true,"action":"copy","text":"abc"}
            """));
        Assert.Equal("copy", notification.Action);
        // The history copy keeps scheme, host and path only, dropping user name, password, query
        // and fragment.
        Assert.Equal("https://s.example/run", notification.ForHistory().Source);
        // A source of well over 600 characters is replaced in the history copy by the word script.
        Assert.Equal("script", (notification with { Source = "https://s.example/" + new string('a', 600) }).ForHistory().Source);
    }

    /// <summary>
    /// Each case breaks one rule: unsupported version, blank title, a control character in the
    /// title, an unknown property, open without a url, copy without text, a non-HTTP url, an
    /// unknown action, and a root that is not an object.
    /// </summary>
    [Theory]
    [InlineData("""{"version":2,"source":"s","title":"t","subtitle":"","body":"","sound":false}""")]
    [InlineData("""{"version":1,"source":"s","title":" ","subtitle":"","body":"","sound":false}""")]
    [InlineData("""{"version":1,"source":"s","title":"t\u0007","subtitle":"","body":"","sound":false}""")]
    [InlineData("""{"version":1,"source":"s","title":"t","subtitle":"","body":"","sound":false,"extra":1}""")]
    [InlineData("""{"version":1,"source":"s","title":"t","subtitle":"","body":"","sound":false,"action":"open"}""")]
    [InlineData("""{"version":1,"source":"s","title":"t","subtitle":"","body":"","sound":false,"action":"copy"}""")]
    [InlineData("""{"version":1,"source":"s","title":"t","subtitle":"","body":"","sound":false,"url":"ftp://x/y"}""")]
    [InlineData("""{"version":1,"source":"s","title":"t","subtitle":"","body":"","sound":false,"action":"delete"}""")]
    [InlineData("[]")]
    public void InvalidScriptNotificationIsRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => ScriptNotificationParser.Parse(Json(json)));

    [Fact]
    public void LegacyLatencyDefaultsMoveToTheCurrentOnes()
    {
        // The legacy test URL together with the legacy 5000 ms timeout both move to the current
        // default URL and a 10000 ms timeout.
        var migrated = LatencyPolicy.MigrateLegacyDefaults(new ClientSettings { TestUrl = LatencySettingsValidation.LegacyTestUrl, TestTimeoutMs = 5_000 });
        Assert.Equal((ClientSettings.DefaultTestUrl, 10_000), (migrated.TestUrl, migrated.TestTimeoutMs));
        var own = new ClientSettings { TestUrl = "https://probe.example/204", TestTimeoutMs = 7_000 };
        // Values the user chose are returned unchanged.
        Assert.Equal(own, LatencyPolicy.MigrateLegacyDefaults(own));
        // The default test URL sets UseGroupTestUrl.
        Assert.True(new LatencyPolicy(ClientSettings.DefaultTestUrl, 1000).UseGroupTestUrl);
        // Display with a divisor of 10: 0 gives -1, null stays null, 3 gives 1 and 250 gives 25.
        Assert.Equal([-1, null, 1, 25], new int?[] { 0, null, 3, 250 }.Select(raw => LatencyPolicy.Display(raw, 10)));
    }

    [Fact]
    public void LatencyScheduleIsDueOnNewContentOrAfterFiveMinutes()
    {
        // The clock starts at timestamp zero and moves only through Advance.
        var clock = new SteppedClock();
        var schedule = new AutomaticLatencySchedule(clock);
        // Nothing is recorded yet for profile p, so it is due.
        Assert.True(schedule.IsDue("p", "a"));
        schedule.Record("p", "a");
        Assert.False(schedule.IsDue("p", "a"));
        // Different content b for the same profile is due at once, without waiting.
        Assert.True(schedule.IsDue("p", "b"));
        clock.Advance(TimeSpan.FromMinutes(5));
        // Exactly five minutes after the record the same content is due again, so the five-minute
        // bound is inclusive.
        Assert.True(schedule.IsDue("p", "a"));
        schedule.Record("p", "a");
        schedule.Invalidate("p");
        // Invalidate clears the record for p, so content just recorded is due again.
        Assert.True(schedule.IsDue("p", "a"));
    }

    [Fact]
    public void PurchaseIntentFollowsPlanAndPeriod()
    {
        // Arguments are the current plan id, the chosen plan id and the period: Tokens.T1016 on
        // the same plan gives Reset, no current plan gives Purchase, month_price on the same plan
        // gives Renewal, Tokens.T1017 gives Purchase even on the same plan, and another plan gives
        // Change.
        Assert.Equal(PurchaseIntent.Reset, CommerceRules.Intent(5, 5, Tokens.T1016));
        Assert.Equal(PurchaseIntent.Purchase, CommerceRules.Intent(null, 5, "month_price"));
        Assert.Equal(PurchaseIntent.Renewal, CommerceRules.Intent(5, 5, "month_price"));
        Assert.Equal(PurchaseIntent.Purchase, CommerceRules.Intent(5, 5, Tokens.T1017));
        Assert.Equal(PurchaseIntent.Change, CommerceRules.Intent(4, 5, "month_price"));
    }

    [Fact]
    public void LatencySettingsNeedAnHttpAddressAndATimeoutOfOneToThirtySeconds()
    {
        // Spaces around the URL are trimmed and 30000 ms, the top of the range, is accepted.
        Assert.Equal(new LatencyPolicy("https://probe.example/204", 30_000),
            LatencyPolicy.FromSettings(new ClientSettings { TestUrl = " https://probe.example/204 ", TestTimeoutMs = 30_000 }));
        // 999 ms is below the one-second floor, with the URL left at its default.
        Assert.Throws<InvalidDataException>(() => LatencyPolicy.FromSettings(new ClientSettings { TestTimeoutMs = 999 }));
        // A URL with user info is refused, as is the non-HTTP scheme on the next line.
        Assert.Throws<InvalidDataException>(() => LatencyPolicy.FromSettings(new ClientSettings { TestUrl = "https://user@probe.example/" }));
        Assert.Throws<InvalidDataException>(() => LatencyPolicy.FromSettings(new ClientSettings { TestUrl = "ftp://probe.example/" }));
    }

    [Fact]
    public void ManagedPolicyKeepsValidNumbersAndDefaultsTheRest()
    {
        // Valid numbers are kept as given.
        Assert.Equal(new ManagedSubscriptionPolicy(2.5, 3600), ManagedSubscriptionPolicy.Parse(Json("""{"delay_multiplier":2.5,"subscription_interval":3600}""")));
        // A zero multiplier falls back to 1 and a fractional interval to 28800 seconds, each on
        // its own.
        Assert.Equal(new ManagedSubscriptionPolicy(1, 28_800), ManagedSubscriptionPolicy.Parse(Json("""{"delay_multiplier":0,"subscription_interval":3600.5}""")));
        // A root that is not an object throws instead of defaulting.
        Assert.Throws<InvalidDataException>(() => ManagedSubscriptionPolicy.Parse(Json("[]")));
    }

    [Fact]
    public void SubscriptionRoutesFollowTheStoredPath()
    {
        // Local carries the proxy port; direct and system take none.
        SubscriptionRoute local = new(SubscriptionRouteKind.Local, 7890), direct = new(SubscriptionRouteKind.Direct), system = new(SubscriptionRouteKind.System);
        // Builds download options from a stored path and fallback flag and plans with the given
        // local port.
        SubscriptionRoute[] Plan(string? path, bool fallback, int? port) => SubscriptionRoute.Plan(new SubscriptionDownloadOptions { Path = path, UseFallback = fallback }, port);
        // No stored path means automatic: with a port the local proxy goes first with direct
        // behind it, without one the system route goes first.
        Assert.Equal([local, direct], Plan(null, true, 7890));
        Assert.Equal([system, direct], Plan(null, true, null));
        Assert.Equal([system], Plan(null, false, 70_000)); // Automatic without fallback; the port is out of range
        // The native path goes direct first and falls back to system.
        Assert.Equal([direct, system], Plan(SubscriptionNetworking.Native, true, 0));
        // The system path falls back to the local port.
        Assert.Equal([system, local], Plan(SubscriptionNetworking.System, true, 7890));
        // The fallback path is refused when fallback is off, and an unknown path is refused
        // outright.
        Assert.Throws<InvalidDataException>(() => Plan(SubscriptionNetworking.Fallback, false, null));
        Assert.Throws<InvalidDataException>(() => Plan("other", true, 7890));
    }

    [Fact]
    public void PlanAvailabilityFollowsAccountAndPlanFlags()
    {
        // A fixed instant fifty years after the Unix epoch, so expiry checks do not depend on the
        // real clock.
        var now = DateTimeOffset.UnixEpoch.AddYears(50);
        // An active account expiring one day later; its plan_id is the string 5, which
        // CurrentPlanId still reads as 5.
        var active = new PanelAccount("a@example.com", 100, now.AddDays(1), false, Json("""{"plan_id":"5"}"""));
        var expired = active with { ExpiresAt = now };
        // Passes plan JSON, current plan id, period and account to UnavailableReason at the fixed
        // instant; a null result means the plan is available.
        string? Reason(string plan, long? current, PanelAccount? account, string period = "month_price") =>
            CommerceRules.UnavailableReason(Json(plan), current, period, account, now);
        // A banned account gets Tokens.T1018 for its own plan.
        Assert.Equal(Tokens.T1018, Reason("""{"id":5}""", 5, active with { Banned = true }, Tokens.T1016));
        // With period Tokens.T1016 an expired account gets Tokens.T1020, while an active one
        // passes.
        Assert.Equal(Tokens.T1020, Reason("""{"id":5,"renew":true}""", 5, expired, Tokens.T1016));
        Assert.Null(Reason("""{"id":5,"renew":true}""", 5, active, Tokens.T1016));
        // capacity_limit 0 blocks a plan the account does not hold but not its current plan.
        Assert.Equal(Tokens.T1021, Reason("""{"id":6,"capacity_limit":0}""", 5, active));
        Assert.Null(Reason("""{"id":5,"capacity_limit":0}""", 5, active));
        // sell false blocks another plan even when renew is true.
        Assert.Equal(Tokens.T1022, Reason("""{"id":6,"sell":false,"renew":true}""", 5, active));
        // renew false blocks the current plan.
        Assert.Equal(Tokens.T1024, Reason("""{"id":5,"renew":false}""", 5, active));
        // On the current plan with sell false, an expired account gets Tokens.T1025 even though
        // renew is true.
        Assert.Equal(Tokens.T1025, Reason("""{"id":5,"sell":false,"renew":true}""", 5, expired));
        // Without an account no reason is given for this plan.
        Assert.Null(Reason("""{"id":5,"sell":false,"renew":true}""", 5, null));
        // A non-boolean sell flag is a malformed reply and throws BackendException.
        Assert.Throws<BackendException>(() => Reason("""{"id":5,"sell":1}""", 5, active));
        Assert.Equal(5, CommerceRules.CurrentPlanId(active));
        // plan_id 0 counts as no current plan.
        Assert.Null(CommerceRules.CurrentPlanId(active with { Fields = Json("""{"plan_id":0}""") }));
        // An unknown order filter name throws ArgumentException.
        Assert.Throws<ArgumentException>(() => CommerceRules.OrderFilter("other"));
    }

    [Fact]
    public void CommissionAmountsAreWholeCentsAndNeverNegative()
    {
        // One field per case: a normal amount, null, a negative, a fraction of a cent, a number
        // far beyond a long's range of cents, and a boolean.
        var fields = Json("""{"a":12.34,"n":null,"neg":-1,"fine":0.001,"huge":100000000000000000000,"flag":true}""");
        // 12.34 in whole units becomes 1234 cents; null and a missing key both give null.
        Assert.Equal(1234, CommissionAmounts.OptionalCents(fields, "a"));
        Assert.Null(CommissionAmounts.OptionalCents(fields, "n"));
        Assert.Null(CommissionAmounts.OptionalCents(fields, "missing"));
        // Every other field throws BackendException rather than being rounded or clamped.
        foreach (var key in new[] { "neg", "fine", "huge", "flag" })
            Assert.Throws<BackendException>(() => CommissionAmounts.OptionalCents(fields, key));
    }

    [Fact]
    public void WithdrawalRulesNeedSwitchMethodsAndMinimum()
    {
        // withdraw_minimum 5 is read in whole units and becomes 500 cents.
        var options = CommissionAmounts.Withdrawal(Json("""{"withdraw_enable":true,"withdraw_methods":["UID"],"withdraw_minimum":5}"""));
        Assert.Equal((true, "UID", 500L), (options.Enabled, Assert.Single(options.Methods), options.MinimumAmountCents));
        // A method that is not a string is refused, and so is an enabled switch with no methods
        // and a null minimum.
        Assert.Throws<BackendException>(() => CommissionAmounts.Withdrawal(Json("""{"withdraw_enable":true,"withdraw_methods":[1],"withdraw_minimum":5}""")));
        Assert.Throws<BackendException>(() => CommissionAmounts.Withdrawal(Json("""{"withdraw_enable":true,"withdraw_methods":[],"withdraw_minimum":null}""")));
    }

    [Fact]
    public void NotificationActivationTakesOneIdAndOneKnownAction()
    {
        var id = Guid.NewGuid();
        // Arguments are semicolon-separated key=value pairs in any order, with the id as a
        // hyphenated GUID.
        Assert.Equal(new ScriptNotificationActivation(id, ScriptNotificationAction.LoadImage), ScriptNotificationActivation.Parse($"action=load-image;id={id:D}"));
        var copy = new ScriptNotificationActivation(id, ScriptNotificationAction.Copy);
        // ToArguments and Parse round-trip.
        Assert.Equal(copy, ScriptNotificationActivation.Parse(copy.ToArguments()));
        // A cold start needs the marker followed by the word activation.
        Assert.True(ScriptNotificationActivation.IsColdStart([ScriptNotificationActivation.ColdMarker, "activation"]));
        Assert.False(ScriptNotificationActivation.IsColdStart([ScriptNotificationActivation.ColdMarker, "other"]));
        // Refused: an id in digits-only form, the empty GUID, a repeated key, an unknown action
        // and a missing action.
        foreach (var text in new[] { $"id={id:N};action=copy", $"id={Guid.Empty:D};action=copy", $"id={id:D};id={id:D}", $"id={id:D};action=run", $"id={id:D}" })
            Assert.Throws<InvalidDataException>(() => ScriptNotificationActivation.Parse(text));
    }

    [Fact]
    public void PhysicalNetworkLeavesOutTheCoresAdaptersAndLoopback()
    {
        // Builds a candidate with interface index 2, the given identity, name, metric and type,
        // and two fixed addresses.
        static PhysicalNetworkCandidate Adapter(string identity, string name, ulong metric, System.Net.NetworkInformation.NetworkInterfaceType type =
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) => new(2, identity, name, type, metric, "192.168.1.1", "192.168.1.5");
        // The core's own adapter and the loopback both have metric 0, yet the Ethernet adapter
        // with metric 25 is the one chosen.
        var network = PhysicalNetworkSnapshot.Create([Adapter("tun", "Meta 2", 0), Adapter("lo", "Loopback", 0,
            System.Net.NetworkInformation.NetworkInterfaceType.Loopback), Adapter("eth", "Ethernet", 25)]);
        // The snapshot key joins index, identity and the two addresses with slashes.
        Assert.Equal(new PhysicalNetworkSnapshot(true, "2/eth/192.168.1.1/192.168.1.5"), network);
        // With only the core's adapter no network is available.
        Assert.False(PhysicalNetworkSnapshot.Create([Adapter("tun", "Meta", 0)]).Available);
    }

    /// <summary>
    /// Timestamps are raw ticks at a frequency of ticks per second, so elapsed time follows Advance
    /// exactly.
    /// </summary>
    private sealed class SteppedClock : TimeProvider
    {
        private long ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => ticks;
        public void Advance(TimeSpan by) => ticks += by.Ticks;
    }
}
