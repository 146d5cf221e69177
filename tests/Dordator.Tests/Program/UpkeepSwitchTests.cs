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
}
