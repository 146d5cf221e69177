/*
 * Builds latency and managed-subscription policies from settings or JSON, falling back to defaults
 * for values out of range, and tracks per profile when an automatic latency test should run again.
 */
using System.IO;
using System.Text.Json;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

internal sealed record LatencyPolicy(string TestUrl, int DelayTimeoutMs)
{
    /// <summary>
    /// This sentinel URL means each proxy group's own test URL is used.
    /// </summary>
    internal bool UseGroupTestUrl => TestUrl == LatencySettingsValidation.ProxyGroupDefaultUrl;
    internal static LatencyPolicy FromSettings(ClientSettings settings)
    {
        if (settings.TestTimeoutMs is < 1_000 or > 30_000) throw new InvalidDataException(L.T("LATENCY_SETTINGS"));
        return new LatencyPolicy(LatencySettingsValidation.TestUrl(settings.TestUrl), settings.TestTimeoutMs);
    }
    /// <summary>
    /// Replaces the legacy test URL with the group-default sentinel, and a timeout of exactly 5000
    /// ms with the current default.
    /// </summary>
    internal static ClientSettings MigrateLegacyDefaults(ClientSettings settings) => settings with
    {
        TestUrl = settings.TestUrl == LatencySettingsValidation.LegacyTestUrl ? LatencySettingsValidation.ProxyGroupDefaultUrl : settings.TestUrl,
        TestTimeoutMs = settings.TestTimeoutMs == 5_000 ? ClientSettings.DefaultTestTimeoutMs : settings.TestTimeoutMs
    };
    /// <summary>
    /// Null stays null and values of 0 or less become -1. Otherwise the result is raw/divisor
    /// truncated with a floor of 1, so 250 with divisor 1000 gives 1.
    /// </summary>
    internal static int? Display(int? raw, double divisor) => raw is <= 0 ? -1 : raw is null ? null : Math.Max(1, (int)(raw.Value / divisor));
}

internal sealed record ManagedSubscriptionPolicy(double DelayMultiplier, int SubscriptionRefreshSeconds)
{
    internal static ManagedSubscriptionPolicy Parse(JsonElement configuration)
    {
        if (configuration.ValueKind != JsonValueKind.Object) throw new InvalidDataException(L.T("MANAGED_JSON_OBJECT"));
        var multiplier = Number(configuration, "delay_multiplier", 1, 0.1, 100);
        var interval = Number(configuration, "subscription_interval", 28_800, 1_800, 604_800, true);
        return new(multiplier, (int)interval);
    }
    /// <summary>
    /// Uses the fallback when the property is missing, not a finite number, out of range, or
    /// fractional where an integer is needed. For example, a subscription_interval of 60 or 3600.5
    /// yields 28800.
    /// </summary>
    private static double Number(JsonElement value, string name, double fallback, double minimum, double maximum, bool integer = false) =>
        value.TryGetProperty(name, out var candidate) && candidate.ValueKind == JsonValueKind.Number && candidate.TryGetDouble(out var number) &&
        double.IsFinite(number) && number >= minimum && number <= maximum && (!integer || number == Math.Truncate(number)) ? number : fallback;
}

internal sealed class AutomaticLatencySchedule(TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Stores, per profile, the content last tested and the timestamp when that test started.
    /// </summary>
    private readonly Dictionary<string, (string Content, long StartedAt)> attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// A test is due if the profile was never recorded, its content changed, or five minutes have
    /// passed since the recorded start.
    /// </summary>
    public bool IsDue(string profile, string content) => !attempts.TryGetValue(profile, out var previous) || previous.Content != content || clock.GetElapsedTime(previous.StartedAt) >= TimeSpan.FromMinutes(5);
    public void Record(string profile, string content) => attempts[profile] = (content, clock.GetTimestamp());
    /// <summary>
    /// Removing the entry makes the next IsDue call return true.
    /// </summary>
    public void Invalidate(string profile) => attempts.Remove(profile);
}
