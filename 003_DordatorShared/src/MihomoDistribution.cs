using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Dordator.Shared;

/// <summary>
/// Selects the bundled default Mihomo distribution or a service-managed Installation whose
/// executable is verified again immediately before use.
/// </summary>
/// <param name="Version">Upstream release name, for example v1.19.34.</param>
/// <param name="Executable">Executable path to launch.</param>
/// <param name="Sha256">Expected hexadecimal digest used for process-open verification.</param>
public sealed record MihomoDistribution(string Version, string Executable, string Sha256)
{
    public const string DefaultVersion = "v1.19.34";
    public const string PreviousVersion = "v1.19.33";
    // The service names the two pinned releases by these names.
    public const string RequiredVersion = DefaultVersion;
    public const string EmbeddedVersion = DefaultVersion;
    public const string MinimumVersion = PreviousVersion;
    /// <summary>The bundled release, which names the service's embedded Geo manifest.</summary>
    public const string DeclaredPackageId = DefaultVersion;
    /// <summary>The folder beside the program that holds the bundled core.</summary>
    public const string NativeDirectory = "third_party";
    /// <summary>
    /// The length cap plus anchored pattern restrict a version to a plain vMAJOR.MINOR.PATCH name,
    /// so it is safe to use as a directory name under the installations folder.
    /// </summary>
    public static bool ValidVersion(string value) =>
        value.Length <= 30 &&
        Regex.IsMatch(value,
            @"\Av(?:0|[1-9][0-9]{0,2})\.(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\z",
            RegexOptions.CultureInvariant);

    public static MihomoDistribution Resolve(string nativeRoot, string? version) =>
        Resolve(nativeRoot, version, null);

    /// <summary>
    /// Selects an Installation using the same read-only generation records as the Elevated
    /// launcher and opens its verified executable without an intermediate TOCTOU window.
    /// </summary>
    public static Task<FileStream> OpenDesktopAsync(
        string version, CancellationToken ct, string? bundledNativeRoot = null) =>
        OpenDesktopAsync(
            bundledNativeRoot ?? InstallationLayout.NativeDirectory,
            version, InstallationLayout.DesktopCoreDirectories(), ct);

    // Read-only launch path for the unprivileged app: the existing elevated service creates
    // these immutable generation records; the app must not copy or repair them under itself.
    internal static async Task<FileStream> OpenDesktopAsync(
        string nativeRoot, string version, IEnumerable<string> managedRoots, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var root in managedRoots)
        {
            try
            {
                return await Resolve(nativeRoot, version, root).OpenVerifiedAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { last = ex; }
        }
        // When every root fails, the last failure is rethrown; with no roots at all the fallback
        // exception is raised instead.
        throw last ?? new System.IO.InvalidDataException("No verified Installation is available");
    }

    public static MihomoDistribution Resolve(
        string nativeRoot, string? version, string? managedNativeRoot)
    {
        version ??= DefaultVersion;
        if (!ValidVersion(version))
            throw new InvalidDataException("Invalid Mihomo version");
        if (version == DefaultVersion)
            return new(version, Path.Combine(nativeRoot, MihomoParts.Executable),
                InstallationLayout.DefaultSha256);
        if (version == PreviousVersion)
            return new(version, Path.Combine(nativeRoot, "v1.19.33",
                MihomoParts.Executable), "f97573f4ee91f5485c88b06000c766b606fc9e8ee4bd8d97368b56cdf1b44439");
        // Only versions other than the two pinned releases read from the managed root; the pinned
        // ones always resolve under the bundled native root.
        nativeRoot = managedNativeRoot ?? nativeRoot;
        var installations = Path.Combine(nativeRoot, "mihomo-installations");
        var generation = Path.Combine(installations, version);
        // Each level of the path is checked for reparse points so a link cannot redirect the
        // generation directory.
        foreach (var directory in new[] { nativeRoot, installations, generation })
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Installation directory is not trusted");
        var marker = new FileInfo(Path.Combine(generation, MihomoParts.Executable + ".sha256"));
        // A 64-digit hex digest plus optional trailing whitespace or line ending fits in 64 to 68
        // bytes; anything outside is refused before reading.
        if (marker.Length is < 64 or > 68 ||
            marker.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Installation digest evidence is not trusted");
        var digest = File.ReadAllText(marker.FullName).Trim();
        if (digest.Length != 64 || !digest.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Installation digest evidence is not trusted");
        return new(version, Path.Combine(generation, MihomoParts.Executable), digest);
    }

    public async Task<FileStream> OpenVerifiedAsync(CancellationToken ct)
    {
        if ((File.GetAttributes(Executable) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Installation executable is not trusted");
        // FileShare.Read lets others read but blocks writers while the stream is open, so the
        // hashed bytes are the bytes the caller later uses.
        var stream = new FileStream(Executable, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, FileOptions.Asynchronous);
        try
        {
            var hash = await SHA256.HashDataAsync(stream, ct);
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(Sha256)))
                throw new InvalidDataException("Installation executable is not trusted");
            // The caller receives the same open stream that was hashed and owns its disposal.
            return stream;
        }
        catch
        {
            // On any failure, including a digest mismatch or cancellation, the stream is closed
            // before rethrowing.
            stream.Dispose();
            throw;
        }
    }
}
