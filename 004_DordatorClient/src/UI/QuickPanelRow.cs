/*
 * Holds one immutable row of target data and derives from it a selection glyph, a delay text and a
 * brush resource key name.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Controls;
using Dordator.Client.Localization;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace Dordator.Client.UI;

internal sealed record QuickPanelRow(
    QuickPanelScope Scope,
    string Name,
    string Group,
    string DisplayName,
    string Detail,
    string TargetId,
    string TestTargetId,
    bool CanSelect,
    bool IsSelected,
    bool IsOfflineSelection,
    int? DelayMs,
    int? RawDelayMs,
    double DelayDivisor,
    bool IsTesting,
    bool IsLatencyStale)
{
    public string SelectionGlyph => IsSelected ? "●" : "○";

    /// <summary>
    /// IsTesting takes priority over any stored delay. Otherwise null shows a dash, zero or below
    /// counts as a timeout, and 85 becomes "85ms", with a suffix added when IsLatencyStale is set.
    /// </summary>
    public string DelayLabel
        => IsTesting
            ? L.T("测速中")
            : DelayMs == null
            ? "-"
            : DelayMs <= 0
                ? L.T("超时")
                : $"{DelayMs}ms" + (IsLatencyStale ? "（旧值）" : string.Empty);

    /// <summary>
    /// Yields a resource key name, not a brush. For example, 120 gives SuccessBrush, 200 gives
    /// WarningBrush and 300 gives ErrorBrush. IsTesting is ignored here.
    /// </summary>
    public string DelayColor => !DelayMs.HasValue ? "TextSecondaryBrush" : DelayMs <= 0 ? "ErrorBrush" : DelayMs < 150 ? "SuccessBrush" : DelayMs < 300 ? "WarningBrush" : "ErrorBrush";
}
