using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dordator.Client.Runtime;

/// <summary>
/// Fingerprints of the installed inputs a save validation ran against: each stored profile's
/// content, the client's own executable, the executables it keeps beside it (the service), the
/// updater's state folder and the package manifest the client is installed from.
/// </summary>
internal sealed record RuntimeValidationInputStates(
    IReadOnlyDictionary<string, string> Profiles,
    string LauncherExecutable,
    string MaintainedTools,
    string Updater,
    string HostPackage);

internal static class RuntimeValidationInputs
{
    /// <summary>
    /// Reads the fingerprints now (<paramref name="profile"/> by its content; files by their
    /// length and write time, empty when absent).
    /// </summary>
    internal static Task<RuntimeValidationInputStates> ValidationInputStatesAsync(
        StoredProfile profile, string configurationDirectory, CancellationToken ct) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var executable = Environment.ProcessPath ?? "";
            var home = Path.GetDirectoryName(executable) ?? "";
            var data = Path.GetDirectoryName(Path.GetFullPath(configurationDirectory)) ?? "";
            return new RuntimeValidationInputStates(
                new Dictionary<string, string> { [profile.Id] = Text(profile.Content) },
                File(executable),
                Folder(home, "*.exe"),
                Folder(UpdaterState(data), "*"),
                File(Path.Combine(home, "AppxManifest.xml")));
        }, ct);

    internal static string Text(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static string File(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? Text(info.Length + "|" + info.LastWriteTimeUtc.Ticks) : "";
    }

    /// <summary>The updater's state folder under the client's data folder (WindowsUpdateManager).</summary>
    internal static string UpdaterState(string dataDirectory) =>
        Path.Combine(dataDirectory, ProductContract.StateDirectory, ProductContract.WindowsAutoUpdateStateDirectory);

    private static string Folder(string path, string pattern) =>
        Directory.Exists(path)
            ? Text(string.Join("\n", Directory.EnumerateFiles(path, pattern).Order(StringComparer.Ordinal)
                .Select(f => Path.GetFileName(f) + "|" + File(f))))
            : "";
}
