using System.Net;
using System.Net.Sockets;
using Dordator.Client;
using Dordator.Client.Runtime;
using Dordator.Control;
using Dordator.Shared;

namespace Dordator.Tests.ProgramStart;

// What the upkeep switches rest on that runs here. The data-folder deletion (kernel32 handles) and
// the notification runtime are Windows-only and not tried.
public class UpkeepSwitchTests
{
    // The logon entry's restore, as Program.Main joins it, while the client's port still listens:
    // it returns before the Windows proxy setting is read and keeps the journal for that session.
    [Fact]
    public void RestoreProxyKeepsTheJournalWhileTheClientsPortListens()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var journal = Path.Combine(directory, baa.dli.aOe());
            File.WriteAllText(journal, "{\"Before\":{\"Enabled\":0},\"Applied\":{\"Enabled\":1,\"Server\":\"127.0.0.1:" + port + "\",\"Flags\":3}}");
            Assert.Equal(0, Program.TryRecoverProxy(["--restore-proxy"], () => new SystemProxyManager(directory).RestoreAtLogon()));
            Assert.True(File.Exists(journal));
        }
        finally { listener.Stop(); }
    }

    // The machine-wide install is the machine client and brings its own TUN service, so its
    // autostart is its own dordator.exe, not the earlier layout's bridge.
    [Fact]
    public void MachineInstallFolderIsAStandaloneMachineClient()
    {
        var folder = InstallationLayout.DefaultMachineClientRoot;
        Assert.True(InstallationLayout.IsMachineClient(folder));
        Assert.True(InstallationLayout.UsesStandaloneTun(folder));
        Assert.Null(AutoStart.ProtectedEntry(ClientExecutable.InDirectory(folder)));
    }
}
