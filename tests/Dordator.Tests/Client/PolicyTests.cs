using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Client;

public class PolicyTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void ScriptNotificationIsReadAndItsHistoryCopyDropsSecrets()
    {
        var notification = ScriptNotificationParser.Parse(Json("""
            {"version":1,"source":"https://user:pw@s.example/run?token=1#x","title":"Done","subtitle":"","body":"line\nnext","sound":true,"action":"copy","text":"abc"}
            """));
        Assert.Equal("copy", notification.Action);
        Assert.Equal("https://s.example/run", notification.ForHistory().Source);
        Assert.Equal("script", (notification with { Source = "https://s.example/" + new string('a', 600) }).ForHistory().Source);
    }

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
        var migrated = LatencyPolicy.MigrateLegacyDefaults(new ClientSettings { TestUrl = LatencySettingsValidation.LegacyTestUrl, TestTimeoutMs = 5_000 });
        Assert.Equal((ClientSettings.DefaultTestUrl, 10_000), (migrated.TestUrl, migrated.TestTimeoutMs));
        var own = new ClientSettings { TestUrl = "https://probe.example/204", TestTimeoutMs = 7_000 };
        Assert.Equal(own, LatencyPolicy.MigrateLegacyDefaults(own));
        Assert.True(new LatencyPolicy(ClientSettings.DefaultTestUrl, 1000).UseGroupTestUrl);
        Assert.Equal([-1, null, 1, 25], new int?[] { 0, null, 3, 250 }.Select(raw => LatencyPolicy.Display(raw, 10)));
    }

    [Fact]
    public void LatencyScheduleIsDueOnNewContentOrAfterFiveMinutes()
    {
        var clock = new SteppedClock();
        var schedule = new AutomaticLatencySchedule(clock);
        Assert.True(schedule.IsDue("p", "a"));
        schedule.Record("p", "a");
        Assert.False(schedule.IsDue("p", "a"));
        Assert.True(schedule.IsDue("p", "b"));
        clock.Advance(TimeSpan.FromMinutes(5));
        Assert.True(schedule.IsDue("p", "a"));
        schedule.Record("p", "a");
        schedule.Invalidate("p");
        Assert.True(schedule.IsDue("p", "a"));
    }

    [Fact]
    public void PurchaseIntentFollowsPlanAndPeriod()
    {
        Assert.Equal(PurchaseIntent.Reset, CommerceRules.Intent(5, 5, Tokens.T1016));
        Assert.Equal(PurchaseIntent.Purchase, CommerceRules.Intent(null, 5, "month_price"));
        Assert.Equal(PurchaseIntent.Renewal, CommerceRules.Intent(5, 5, "month_price"));
        Assert.Equal(PurchaseIntent.Purchase, CommerceRules.Intent(5, 5, Tokens.T1017));
        Assert.Equal(PurchaseIntent.Change, CommerceRules.Intent(4, 5, "month_price"));
    }

    private sealed class SteppedClock : TimeProvider
    {
        private long ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => ticks;
        public void Advance(TimeSpan by) => ticks += by.Ticks;
    }
}
