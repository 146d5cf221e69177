using System.Reflection;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// Saving settings can't be tried here: every ApplySettings is refused by the policy stand-in (see
// ClientControllerTests) before the profile it would validate is chosen.
public class SettingsAndGeoSelectionTests
{
    // The controller can't load here (restoring the proxy setting needs the Windows registry), so
    // the reset is prepared on the store as the geo request prepares it and handed to the check
    // that request runs; with no profile selected there is no configuration to validate.
    [Fact]
    public async Task GeoResetWithNoProfileSkipsTheConfigurationCheck()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var controller = new ClientController(directory, new NoService(), deferConnectionInitialization: true);
        try
        {
            using var store = new GeoResourceStore(directory);
            await using var change = await store.PrepareResetDefaultsAsync((await store.ReadAsync(default)).Revision, default);
            await controller.ValidateGeoChangeAsync(change, () => { }, default).WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }

    // The core picker installs before it selects; the bundled releases, which the service refuses
    // to install, need no install and start no process.
    [Fact]
    public async Task ChoosingABundledCoreRunsNoInstall()
    {
        await UserCoreSelection.InstallOfficialAsync(MihomoDistribution.DefaultVersion, null);
        await UserCoreSelection.InstallOfficialAsync(MihomoDistribution.PreviousVersion, null);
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
