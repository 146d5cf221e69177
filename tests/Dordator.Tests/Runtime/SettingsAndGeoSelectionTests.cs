using System.Reflection;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The core picker's choice and the geo page's reset. Saving settings can't be tried here: every
// ApplySettings is refused by the policy stand-in before the profile it would validate is chosen.
public class SettingsAndGeoSelectionTests
{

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

    // The geo page's reset (GeoResourcesViewModel builds its requests from the snapshot) on a
    // loaded client with no profile selected: the change is committed and reported as made.
    [Fact]
    public async Task GeoResetWithNoProfileSelectedReportsSuccess()
    {
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        typeof(ClientController).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, true);
        try
        {
            Task Run(ClientRequest request) => controller.ExecuteAsync(request with
            {
                Id = controller.Snapshot.ProfileId, ExpectedAccountIdentity = controller.Snapshot.AutomationAccountIdentity,
                ExpectedProfileRevision = "", Settings = controller.Snapshot.Settings
            }, default).WaitAsync(TimeSpan.FromSeconds(10));
            await Run(new ClientRequest(ClientAction.LoadGeoResources));
            var before = controller.Snapshot.GeoResources!.Revision;
            await Run(new ClientRequest(ClientAction.ResetGeoResources) { ExpectedGeoRevision = before });
            Assert.Equal("The geo resources were updated.", controller.Snapshot.GeoResourceStatus);
            Assert.NotEqual(before, controller.Snapshot.GeoResources!.Revision);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }
}
