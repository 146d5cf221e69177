/*
 * Immutable display row for one node in a group, built from positional and init-only values whose
 * computed properties turn them into localized text for the name, subtitle, chain badge, latency
 * and selection state.
 */
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

public sealed record NodeItem(
    string Name,
    string Group,
    string Kind,
    int? DelayMs,
    bool IsSelected,
    bool IsTesting = false)
{
    public string TargetId { get; init; }

    public bool CanSelect { get; init; }

    public bool CanPinCurrentExit { get; init; }

    /// <summary>
    /// A selected node counts as pinned only when it cannot be pinned as the current exit.
    /// </summary>
    public bool IsPinnedSelection => IsSelected && !CanPinCurrentExit;

    public bool IsOfflineSelection { get; init; }

    public bool IsNestedGroup { get; init; }

    public string VisibleName { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;

    public string DisplayName => VisibleName.Length > 0 ? VisibleName : Name;

    public string NodeSubtitle => Detail.Length > 0 ? Detail : L.F("nodes.group_kind_format", Group, Kind);

    public bool IsChained { get; init; }

    public string ChainLabel => IsChained ? L.T("nodes.chain_label") : string.Empty;

    public int? RawDelayMs { get; init; }

    public bool IsLatencyStale { get; init; }

    public double DelayDivisor { get; init; } = 1;

    /// <summary>
    /// Checked in order: testing wins, then a missing delay, then zero or negative as timeout; e.g.
    /// 120 with stale data shows "120 ms~".
    /// </summary>
    public string DelayLabel =>
        IsTesting ? L.T("nodes.testing_latency") :
        DelayMs is null ? L.T("nodes.no_latency") :
        DelayMs <= 0 ? L.T("nodes.timeout") :
        $"{DelayMs} ms" + (IsLatencyStale ? "~" : "");

    public string StateLabel => !IsSelected ? string.Empty : IsOfflineSelection ? L.T("nodes.pinned") : L.T("nodes.current");
}
