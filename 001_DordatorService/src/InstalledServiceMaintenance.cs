/*
 * Launches installation and repair helpers from an installed client. The TunCore path finds the
 * installer beside the application and opens an identity handle on every directory from the root
 * down, and on the installer itself. It checks the installer's SHA-256 against a digest embedded
 * as a manifest resource, runs the installer, and reports its exit code. The repair path checks an
 * optional Official Core version. A standalone installation installs that version directly;
 * otherwise the installed service executable is started with repair arguments and its exit code is
 * returned.
 */
using Dordator.Shared;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Dordator.Service;

public static class InstalledServiceMaintenance
{
    /// <summary>
    /// Runs the TunCore installer of a standalone installation once it has
    /// passed the packaged integrity check.
    /// </summary>
    public static async Task<int> InstallUserClientTunAsync(CancellationToken ct) =>
        await InstallUserClientTunAsync(ct, null) ?? throw new InvalidOperationException();

    internal static async Task<int?> InstallUserClientTunAsync(
        CancellationToken ct,
        Func<string, Task>? revealIfElevationUnavailable)
    {
        if (!InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory))
            throw new InvalidOperationException("This intent is available only from an installed microservice.");
        var client = Path.Combine(AppContext.BaseDirectory, TunDesktopInstall.Executable);
        // When the process path equals the bare executable name, the assembly is loaded from its
        // file beside the application; otherwise it is loaded by name. Either way, the location
        // check below requires it to have come from that file.
        var bundled = string.Equals(Environment.ProcessPath, TunDesktopInstall.Executable,
            StringComparison.OrdinalIgnoreCase)
            ? System.Reflection.Assembly.LoadFrom(client)
            : System.Reflection.Assembly.Load(TunDesktopInstall.FileName);
        if (!string.Equals(bundled.Location, client, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The standalone installation does not contain the expected TunCore installer.");
        using var package = bundled.GetManifestResourceStream(TunDesktopInstall.ResourceName)
            ?? throw new InvalidDataException("The standalone installation does not contain Dordator TunCore.");
        var directory = Path.Combine(AppContext.BaseDirectory, TunDesktopInstall.Directory);
        var installer = Path.Combine(directory, TunDesktopInstall.Executable);
        // The handles gather in a stack and are all disposed in the finally block, even when
        // opening a later one throws.
        var ancestors = new Stack<SafeFileHandle>();
        try
        {
            // Walking up through Parent and pushing each entry onto a stack makes the foreach
            // below visit the root first and the installer directory last.
            var chain = new Stack<DirectoryInfo>();
            for (var item = new DirectoryInfo(directory); item != null; item = item.Parent)
                chain.Push(item);
            foreach (var entry in chain)
                ancestors.Push(TrustedInstallationPath.OpenIdentity(entry.FullName, true, false));
            ancestors.Push(TrustedInstallationPath.OpenIdentity(installer, false, false));
            // This read handle, like the identity handles, stays open for the rest of the try
            // block, including while the installer runs.
            using var live = new FileStream(installer, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            await VerifyPackageAsync(live, package, ct);
            ct.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo(installer, TunDesktopInstall.InstallerArgument)
            {
                UseShellExecute = true,
                Verb = "open",
                WorkingDirectory = Environment.SystemDirectory
            };
            int code;
            try
            {
                using var process = Process.Start(start) ??
                    throw new IOException("Dordator TunCore installer did not start.");
                // The wait ignores ct, so once the installer is launched it is always waited for
                // until it exits; cancellation is checked only afterwards.
                await process.WaitForExitAsync(CancellationToken.None);
                code = process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception exception)
                when (revealIfElevationUnavailable is not null &&
                      exception.NativeErrorCode == 740)
            {
                // Win32 740 ("demand for elevation") is reported like a refused
                // installer run so that the caller can reveal the installer.
                code = 1;
            }
            ct.ThrowIfCancellationRequested();
            // Exit code 1, whether real or produced by the elevation error, hands the installer
            // path to the callback and yields null. Without a callback, the code is returned as it
            // is.
            if (code == 1 && revealIfElevationUnavailable is not null)
            {
                await revealIfElevationUnavailable(installer);
                return null;
            }
            return code;
        }
        finally
        {
            foreach (var handle in ancestors)
                handle.Dispose();
        }
    }

    internal static async Task VerifyPackageAsync(
        Stream package,
        Stream digest,
        CancellationToken ct)
    {
        // A null encoding with detection turned on lets a byte-order mark choose the encoding.
        // leaveOpen leaves the resource stream for the caller to dispose.
        using var reader = new StreamReader(digest,
            null, true, -1, leaveOpen: true);
        var expected = (await reader.ReadToEndAsync(ct)).Trim();
        var actual = await SHA256.HashDataAsync(package, ct);
        // The trimmed digest must be exactly 64 hex characters, which is 32 bytes, the size of a
        // SHA-256 hash. The short-circuit keeps FromHexString from ever seeing bad input; a
        // 63-character digest, for example, fails the length test first.
        if (expected.Length != 64 ||
            !expected.All(char.IsAsciiHexDigit) ||
            !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), actual))
            throw new InvalidDataException("Dordator TunCore failed the integrity check.");
    }

    /// <summary>
    /// A standalone installation installs the named Official Core for the
    /// user; any other installation hands the repair to the installed service.
    /// </summary>
    public static async Task<int> RunAsync(
        string? officialCoreVersion,
        CancellationToken ct,
        int? connectedProxyPort = null)
    {
        // A null version is allowed and means a plain repair; a non-null version must pass
        // ValidVersion before anything runs.
        if (officialCoreVersion is not null &&
            !MihomoDistribution.ValidVersion(officialCoreVersion))
            throw new ArgumentException("Official Mihomo version is invalid.");
        ct.ThrowIfCancellationRequested();
        if (InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory))
        {
            // The standalone branch cannot do a plain repair, so here a version is required.
            if (officialCoreVersion is null)
                throw new InvalidOperationException(
                    "Standalone service repair must name the selected Official Core version.");
            await MihomoMaintenance.InstallUserAsync(officialCoreVersion, connectedProxyPort, ct);
            return 0;
        }
        // standaloneTun is false on this path, so ValidateEntry is given null rather than the
        // version.
        return await RunProtectedAsync(
            InstallationLayout.ServiceDirectoryForClient(AppContext.BaseDirectory),
            officialCoreVersion,
            connectedProxyPort,
            standaloneTun: false,
            ct);
    }

    private static async Task<int> RunProtectedAsync(
        string directory,
        string? officialCoreVersion,
        int? connectedProxyPort,
        bool standaloneTun,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var service = Path.Combine(directory, InstallationLayout.ServiceExecutable);
        // The launched path comes from the validated result, not from the combined string. The
        // result is disposed only after the service process has exited.
        using var location = TrustedInstallationPath.ValidateEntry(service, directory, false,
            standaloneTun, standaloneTun ? officialCoreVersion : null);
        var start = new ProcessStartInfo(location.ServicePath)
        {
            UseShellExecute = true,
            Verb = "open",
            WorkingDirectory = directory
        };
        // Argument layout is either Repair alone, or RepairOfficialCore followed by the version
        // and an optional port. For example, a version with port 7890 gives three arguments, while
        // a port of 0 or 70000 is left out.
        start.ArgumentList.Add(officialCoreVersion is null
            ? ServiceCommandLine.Repair
            : ServiceCommandLine.RepairOfficialCore);
        if (officialCoreVersion is not null)
        {
            start.ArgumentList.Add(officialCoreVersion);
            if (connectedProxyPort is >= 1 and <= 65535)
                start.ArgumentList.Add(connectedProxyPort.Value.ToString(CultureInfo.InvariantCulture));
        }
        using var process = Process.Start(start) ??
            throw new IOException("Dordator service did not start.");
        // Unlike the TunCore installer wait, this wait observes ct, so cancelling abandons it with
        // an exception.
        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }
}
