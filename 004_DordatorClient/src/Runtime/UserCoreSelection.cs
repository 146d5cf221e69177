/*
 * Keeps the user's chosen core version in a small text file in the desktop data directory, read
 * leniently and rewritten under a lock file. Read takes up to four lines: selected, confirmed, a
 * migration marker and an earlier version, and falls back to the default line when the file is
 * missing or unusable. SelectAsync first starts a throwaway probe core with the version and
 * records it only if that start succeeds, while ConfirmAsync records which version actually ran.
 * UpdateAsync serializes writers through an exclusive lock file, writes a temporary file and moves
 * it over the selection.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Dordator.Client.Storage;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

static class UserCoreSelection
{
    static string DirectoryPath => DesktopDataDirectory.Current;
    static string SelectionPath => Path.Combine(DirectoryPath, ".user-selected");

    internal static string? Selected => Read().Selected;

    internal static Choice Read()
    {
        return Read(SelectionPath);
    }

    /// <summary>
    /// With writing set, I/O and access errors propagate instead of yielding the default, so
    /// UpdateAsync never rewrites a file it failed to read.
    /// </summary>
    internal static Choice Read(string path, bool writing = false)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // A file longer than 128 bytes is ignored and the default choice is returned.
            if (stream.Length <= 128)
            {
                using var reader = new StreamReader(stream);
                string? selected = Version(reader);
                string? confirmed = Version(reader);
                // Confirmed survives only when the marker line follows it; without the marker it
                // is dropped and no earlier version is read.
                bool migrated = reader.ReadLine() == Update.MigratedRecordMarker;
                string? earlier = migrated ? Version(reader) : null;
                if (selected is not null)
                    return new Choice(selected, migrated ? confirmed : null, earlier);
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (IOException) when (!writing) { }
        catch (UnauthorizedAccessException) when (!writing) { }
        // Reached when the file is missing, oversized or unreadable, or when its first line is not
        // a valid version.
        return new Choice(Update.DefaultLine, null, null);

        static string? Version(StreamReader reader)
        {
            // End of file and lines rejected by ValidVersion both give null.
            string? version = reader.ReadLine();
            return version is not null && MihomoDistribution.ValidVersion(version) ? version : null;
        }
    }

    internal static IReadOnlyList<string> Available()
    {
        // The two bundled lines always come first; Distinct keeps first occurrences, so an
        // installed copy of either does not move it.
        var versions = new List<string> { Update.DefaultLine, Update.NewestLine };
        foreach (string directory in InstallationLayout.DesktopCoreDirectories())
        {
            // Where the service installs a release, and MihomoDistribution.Resolve finds it.
            string root = Path.Combine(directory, "mihomo-installations");
            try
            {
                // Each directory's installed versions are added in descending string order, and a
                // directory that cannot be listed is skipped.
                if (Directory.Exists(root))
                    versions.AddRange(Directory.EnumerateDirectories(root)
                        .Select(Path.GetFileName)
                        .OfType<string>()
                        .Where(MihomoDistribution.ValidVersion)
                        .OrderDescending());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return versions.Distinct().ToArray();
    }

    /// <summary>
    /// Installs the official core of that version through the service executable's Official Core
    /// verb, which asks for elevation; the connected proxy port, when there is one, carries the
    /// download. The two bundled releases ship with the program: there is nothing to install.
    /// </summary>
    internal static async Task InstallOfficialAsync(string version, int? connectedProxyPort, CancellationToken ct = default)
    {
        if (!MihomoDistribution.ValidVersion(version)) throw new ArgumentException("The core version is invalid.", nameof(version));
        // Bundled releases return before any process is started.
        if (version is Update.DefaultLine or Update.NewestLine) return;
        var directory = InstallationLayout.ServiceDirectoryForClient(AppContext.BaseDirectory);
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(directory, InstallationLayout.ServiceExecutable))
        {
            UseShellExecute = true,
            Verb = "open",
            WorkingDirectory = directory
        };
        start.ArgumentList.Add(ServiceCommandLine.RepairOfficialCore);
        start.ArgumentList.Add(version);
        // A null port or one outside 1–65535 adds no argument.
        if (connectedProxyPort is >= 1 and <= 65535)
            start.ArgumentList.Add(connectedProxyPort.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("The Dordator service did not start.");
        // Cancelling stops the wait and throws; it does not end the started process.
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0) throw new IOException("The official core could not be installed.");
    }

    internal static async Task SelectAsync(string version, CancellationToken ct = default)
    {
        // The probe runs in the data directory with a fresh id, routed through one select group
        // whose only member is DetectionCore.ProxyGroup.
        var probe = new NodeDetectionCore(DirectoryPath, Guid.NewGuid(), version);
        Exception? failure = null;
        try
        {
            await probe.StartRouteAsync(new JsonObject
            {
                [DesktopHost.Proxies] = new JsonArray(new JsonObject
                {
                    [DesktopHost.NameKey] = DesktopHost.ProbeName,
                    [DesktopHost.TypeKey] = DesktopHost.SelectType,
                    [DesktopHost.AllKey] = new JsonArray(DetectionCore.ProxyGroup)
                })
            }, DesktopHost.ProbeName, ct);
        }
        catch (Exception exception)
        {
            // The failure is held so the probe is disposed first, then rethrown with its original
            // stack trace.
            failure = exception;
        }
        if (probe is not null)
            await probe.DisposeAsync();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Reached only when the probe started; the with-expression keeps Confirmed and Earlier.
        await UpdateAsync(SelectionPath, prior => prior with { Selected = version }, ct);
    }

    internal static Task ConfirmAsync(string expected, string running, CancellationToken ct)
    {
        return UpdateAsync(SelectionPath, prior => prior.Connected(expected, running), ct);
    }

    internal static async Task UpdateAsync(
        string path, Func<Choice, Choice> change, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using FileStream owner = await LockAsync(path + ".inspect.pid", ct);
        Choice prior = Read(path, true);
        Choice requested = change(prior);
        // Records compare by value, so an unchanged choice writes nothing.
        if (prior == requested) return;
        var temporary = $"{path}.tmp-{Guid.NewGuid():N}";
        try
        {
            // Lines follow Read's order; the marker is always written so Confirmed is kept on the
            // next read, and nulls become empty lines.
            await File.WriteAllLinesAsync(temporary, new[]
            {
                requested.Selected, requested.Confirmed ?? "", Update.MigratedRecordMarker,
                requested.Earlier ?? ""
            }, ct);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete does not throw
            // for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Retries every 25 ms while the error is a sharing or lock violation (Win32 codes 32, 33) and
    /// under two seconds have passed; after that the exception propagates.
    /// </summary>
    static async Task<FileStream> LockAsync(string path, CancellationToken ct)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException exception)
                when ((exception.HResult & 0xFFFF) is 32 or 33 && System.Diagnostics.Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(2))
            {
                await Task.Delay(25, ct);
            }
        }
    }

    internal sealed record Choice(string Selected, string? Confirmed, string? Earlier)
    {
        /// <summary>
        /// Prefers a confirmed version differing from Selected, then a differing Earlier, then
        /// whichever bundled line Selected is not: Selected = DefaultLine with nothing else gives
        /// NewestLine.
        /// </summary>
        internal string Fallback => Confirmed is not null && Confirmed != Selected ? Confirmed :
            Earlier is not null && Earlier != Selected ? Earlier :
            Selected != Update.DefaultLine ? Update.DefaultLine : Update.NewestLine;

        internal Choice Connected(string expected, string running)
        {
            // A selection changed since the run started is left alone.
            if (Selected != expected) return this;
            // Example: Selected A, Confirmed B, Earlier C, running A gives (A, A, B); running B
            // gives (B, B, C).
            return new Choice(running, running,
                Confirmed != running ? Confirmed : Earlier);
        }
    }
}
