/*
 * Checks upstream Mihomo release metadata and gates local Mihomo installs on the caller's
 * identity, then hands a target directory and version to InstallInDirectoryAsync. OfficialDigest
 * takes the expected SHA-256 hex from a release JSON object. It accepts only a non-draft,
 * non-prerelease release whose tag equals the requested version and which has exactly one matching
 * archive asset. InstallAsync serves an administrator caller under a global mutex.
 * InstallUserAsync serves a non-admin, non-SYSTEM user in the standalone TUN layout.
 * CopyBoundedAsync streams data into a file up to a byte cap.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Dordator.Shared;

namespace Dordator.Service;

internal static partial class MihomoMaintenance
{
    private const long MaximumArchive = 64L * 1024 * 1024;
    private const long MaximumImage = 128L * 1024 * 1024;
    internal enum DownloadRoute { Local, System, Direct }
    internal static string ArchiveName(string version) => "mihomo-windows-amd64-compatible-" + version + ".zip";
    internal static string OfficialDigest(JsonElement release, string version)
    {
        if (!MihomoDistribution.ValidVersion(version) || release.GetProperty("tag_name").GetString() != version ||
            release.GetProperty("draft").GetBoolean() || release.GetProperty("prerelease").GetBoolean()) throw new InvalidDataException("Mihomo 上游版本元数据无效。");
        var matches = release.GetProperty("assets").EnumerateArray().Where(a => a.GetProperty("name").GetString() == ArchiveName(version)).ToArray();
        // Exactly one asset must carry the expected name, so zero or duplicate matches fail. Its
        // declared size must be between 1 byte and 64 MiB (67,108,864 bytes).
        if (matches.Length != 1 || matches[0].GetProperty("size").GetInt64() is <= 0 or > MaximumArchive) throw new InvalidDataException("Mihomo 上游资产唯一性或大小不合规。");
        var digest = matches[0].GetProperty("digest").GetString();
        // A valid value is "sha256:" (7 characters) plus 64 hex digits, hence the length of 71.
        // Only the 64-digit hex part is returned.
        if (digest is null || digest.Length != 71 || !digest.StartsWith("sha256:", StringComparison.Ordinal) || !digest[7..].All(char.IsAsciiHexDigit)) throw new InvalidDataException("Mihomo 上游 SHA-256 摘要无效。");
        return digest[7..];
    }
    internal static async Task InstallAsync(string version, int? connectedProxyPort = null)
    {
        if (!MihomoDistribution.ValidVersion(version) || version is MihomoDistribution.RequiredVersion or MihomoDistribution.MinimumVersion) throw new ArgumentException("Mihomo 版本无效。");
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("管理服务角色不可用。");
        // The mutex is not taken as owned. createdNew is false when another handle to this global
        // name already exists, so a concurrent update fails at once instead of waiting.
        using var mutex = new Mutex(false, @"Global\Dordator.Mihomo.", out var createdNew);
        if (!createdNew) throw new IOException("本地 Mihomo 更新已被占用。");
        var standalone = InstallationLayout.IsTunService;
        // An expected version is passed only in the TUN-service layout; otherwise null is passed.
        using var location = TrustedInstallationPath.ValidateCurrent(allowStandaloneRoot: false, expectService: standalone, expectedVersion: standalone ? version : null);
        // The target is the native subdirectory next to the validated service executable. This
        // path offers no cancellation.
        await InstallInDirectoryAsync(Path.Combine(Path.GetDirectoryName(location.ServicePath)!, MihomoDistribution.NativeDirectory), version, connectedProxyPort, CancellationToken.None, standalone);
    }

    internal static async Task InstallUserAsync(string version, int? connectedProxyPort, CancellationToken ct)
    {
        if (!MihomoDistribution.ValidVersion(version) || version is MihomoDistribution.RequiredVersion or MihomoDistribution.MinimumVersion) throw new ArgumentException("Mihomo 版本无效。");
        using var identity = WindowsIdentity.GetCurrent();
        // Only a plain user may proceed: the standalone TUN layout must be in use, and SYSTEM or
        // administrator identities are refused.
        if (!InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory) || identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("用户托管 Mihomo 更新身份不可用。");
        var native = InstallationLayout.DesktopManagedNativeDirectory;
        // Both the grandparent and the parent of the native directory must not be reparse points.
        // The grandparent is checked first.
        CheckOrdinaryPath(Path.GetDirectoryName(Path.GetDirectoryName(native))!);
        CheckOrdinaryPath(Path.GetDirectoryName(native)!);
        await InstallInDirectoryAsync(native, version, connectedProxyPort, ct, repairExisting: true);
    }
    private static void CheckOrdinaryPath(string path)
    {
        // A missing path is accepted, because only an existing reparse point is rejected.
        try { if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("用户托管 Mihomo 目录必须是普通目录。"); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
    private static async Task CopyBoundedAsync(Stream source, FileStream destination, long limit, CancellationToken ct)
    {
        var buffer = new byte[80 * 1024]; int read;
        while ((read = await source.ReadAsync(buffer, ct)) != 0)
        {
            // The cap is checked before each write, so an oversized file is never fully written.
            // For example, with 10 KiB left under the limit, an 80 KiB read throws.
            if (destination.Length + read > limit) throw new InvalidDataException("Mihomo 官方发布包超过大小限制。");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }
}
