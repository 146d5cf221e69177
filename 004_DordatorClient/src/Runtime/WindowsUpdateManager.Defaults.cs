using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

public sealed partial class WindowsUpdateManager
{
    /// <summary>
    /// Downloads over HTTPS through the routes the client's requests use (its own proxy when it
    /// runs, else the system proxy, then directly), marks the installer as downloaded from the
    /// internet and opens it through the shell.
    /// </summary>
    internal WindowsUpdateManager(ClientIdentity identity,
        Func<CancellationToken, Task<JsonElement>> fetchRelease,
        string stateDirectory, Func<int?>? activePort, Func<RequestRouteMemory>? memory)
        : this(identity, fetchRelease, stateDirectory,
            new UpdateHttpTransport(new ResourceReadHandler(activePort ?? (() => null), null, memory, "update")),
            MarkDownloadAsync, OpenInstallerAsync)
    {
    }

    /// <summary>Records where the file came from, as a browser does, so Windows checks it before it runs.</summary>
    private static Task MarkDownloadAsync(string path, Uri source, Uri final) =>
        File.WriteAllTextAsync(path + ":Zone.Identifier",
            $"[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl={source.AbsoluteUri}\r\nHostUrl={final.AbsoluteUri}\r\n");

    private static Task OpenInstallerAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
