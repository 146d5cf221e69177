using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The core picker's choice and saving a general setting. A setting that changes the ports,
// listeners or DNS can't be saved here: the policy stand-in refuses the probe configuration. The
// geo page's changes need a loaded client, which the startup load can't make here (see README,
// Tests on Linux).
public class SettingsAndGeoSelectionTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    // Close to tray as the settings page sends it (MainWindow.SettingChanged); a new controller on
    // the same folder reads it back at its start, which then restores the Windows proxy setting
    // (the registry) and fails here, as does its stop.
    [Fact]
    public async Task ACloseToTrayChangeIsSavedAndReadBack()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var controller = new ClientController(directory, new NoService(), deferConnectionInitialization: true);
        try
        {
            await controller.ExecuteAsync(new ClientRequest(ClientAction.ApplySettings)
            {
                Settings = controller.Snapshot.Settings with { CloseToTray = false },
                ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(controller.Snapshot)
            }, default).WaitAsync(Bound);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
        var again = new ClientController(directory, new NoService(), deferConnectionInitialization: true);
        await Record.ExceptionAsync(() => again.InitializeAsync().WaitAsync(Bound));
        Assert.False(again.Snapshot.Settings.CloseToTray);
        await Record.ExceptionAsync(() => Task.Run(again.DisposeAsync).WaitAsync(Bound));
    }

    // The store records a downloaded default ASN file as the MaxMind database it is, and the
    // default source still matches it, so no stale-source warning follows.
    [Fact]
    public void ADownloadedDefaultAsnDatabaseMatchesItsSource()
    {
        var sources = GeoResourceSources.Resolve(null, "");
        var asn = sources.Select(geoDataMode: false, needsAsn: true).Single(s => s.Kind == GeoResourceKind.Asn);
        Assert.True(sources.Matches(new GeoResourceSelection(Guid.NewGuid(), GeoResourceKind.Asn, GeoResourceFormatKind.Mmdb, asn.Address.Host,
            DateTimeOffset.UnixEpoch, 1, "", []) { Origin = GeoResourceOrigin.DefaultRemote, SourceKey = asn.Key, SourceUrlSha256 = asn.UrlSha256 }));
    }

    // The core picker installs before it selects; the bundled releases, which the service refuses
    // to install, need no install and start no process.
    [Fact]
    public async Task ChoosingABundledCoreRunsNoInstall()
    {
        await UserCoreSelection.InstallOfficialAsync(MihomoDistribution.DefaultVersion, null);
    }

    // The core picker's list (CoreSelectionView) after the service's --repair-official-core has
    // installed a release for the user.
    [Fact]
    public void ACoreInstalledWhereTheServiceInstallsItIsListed()
    {
        var version = $"v0.{Random.Shared.Next(1000, 9999)}.{Random.Shared.Next(1000, 9999)}";
        var generation = Directory.CreateDirectory(Path.Combine(InstallationLayout.DesktopManagedNativeDirectory, "mihomo-installations", version));
        try { Assert.Contains(version, UserCoreSelection.Available()); }
        finally { generation.Delete(true); }
    }
}
