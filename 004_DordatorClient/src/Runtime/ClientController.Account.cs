using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Numerics;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Plan periods, tickets and update hints.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    // Each period's code, the plan field that prices it (the panel names both alike) and its label.
    private static readonly (string Code, string PriceKey, string Label)[] BillingPeriods =
    [
        (CatalogKeys.MonthlyCode, CatalogKeys.MonthlyCode, "月付"),
        (CatalogKeys.QuarterlyCode, CatalogKeys.QuarterlyCode, "季付"),
        (CatalogKeys.HalfYearCode, CatalogKeys.HalfYearCode, "半年付"),
        (CatalogKeys.YearlyCode, CatalogKeys.YearlyCode, "年付"),
        (CatalogKeys.TwoYearCode, CatalogKeys.TwoYearCode, "两年付"),
        (CatalogKeys.ThreeYearCode, CatalogKeys.ThreeYearCode, "三年付"),
        (CatalogKeys.OneTimeCode, CatalogKeys.OneTimeCode, "一涔壘"),
        (CatalogKeys.ResetOnceCode, CatalogKeys.ResetOnceCode, "A惞欿")
    ];

    private static readonly string[] OrderAmountKeys = [CatalogKeys.DiscountAmount, CatalogKeys.CommissionBalance, CatalogKeys.BalanceAmount, CatalogKeys.SurplusAmount, CatalogKeys.RefundAmount];

    private Task RefreshTicketsAsync(CancellationToken ct, bool deferSessionRevocation = false)
        => RefreshTicketsAsync(1, 20, deferSessionRevocation, ct);

    private void CancelUpdateForAuthenticationChange()
    {
        lock (updateCancellationSync) updateCancellation?.Cancel();
    }

    private void ApplyManagedReleaseHint(ManagedWindowsRelease release)
    {
        // Hints are ignored while an update operation is in progress, so they cannot reset
        // download state mid-operation.
        if (Volatile.Read(ref updateOperation) != 0) return;
        var build = release.Build.ToString(CultureInfo.InvariantCulture);
        var current = Snapshot.Update;
        // When the same release is announced again, only the notes are refreshed, which keeps
        // UpdateDownloaded as it is. A changed release resets the downloaded flag.
        if (current is not null && current.HasUpdate == release.HasUpdate && current.Enabled == release.Enabled
            && current.Version == release.Version && current.Build == build)
        {
            Set(Snapshot with { Update = current with { Notes = release.Notes } }, false);
            return;
        }
        Set(Snapshot with
        {
            Update = new WindowsUpdateStatus(release.Enabled, release.HasUpdate, false, release.Version, build, release.Notes,
                release.HasUpdate ? baa.dli.aXH() : release.Enabled ? baa.dli.aXg() : baa.dli.aXG()),
            UpdateDownloaded = false
        }, false);
    }
}
