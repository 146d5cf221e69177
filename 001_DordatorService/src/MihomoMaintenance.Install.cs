using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Service;

internal static partial class MihomoMaintenance
{
    private const string ReleaseRecord = "https://api.github.com/repos/MetaCubeX/mihomo/releases/tags/";

    /// <summary>
    /// Installs an Official Core release as the generation that MihomoDistribution.Resolve reads:
    /// NATIVE\mihomo-installations\VERSION\mihomo.exe with its .sha256 evidence beside it. A
    /// generation that already verifies is kept; one that fails is replaced only when
    /// <paramref name="repairExisting"/>, and otherwise its failure is thrown.
    /// </summary>
    private static async Task InstallInDirectoryAsync(string nativeDirectory, string version, int? connectedProxyPort,
        CancellationToken ct, bool repairExisting = false)
    {
        var installations = Path.Combine(nativeDirectory, "mihomo-installations");
        var generation = Path.Combine(installations, version);
        if (Directory.Exists(generation))
        {
            try
            {
                await using (await MihomoDistribution.Resolve(nativeDirectory, version).OpenVerifiedAsync(ct)) return;
            }
            catch (Exception e) when (repairExisting && e is IOException or InvalidDataException or UnauthorizedAccessException) { }
            Directory.Delete(generation, true);
        }
        // The generation is built in a hidden staging folder and moved into place whole, so a
        // half-written generation is never seen under its version.
        var staging = Path.Combine(installations, "." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var archive = Path.Combine(staging, ArchiveName(version));
            await DownloadAsync(version, archive, connectedProxyPort, ct);
            var image = Path.Combine(staging, MihomoParts.Executable);
            await using (var packed = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(packed, ZipArchiveMode.Read))
            {
                // The archive holds the one executable of the release and nothing else.
                if (zip.Entries is not [var entry] || !entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    entry.Length is <= 0 or > MaximumImage)
                    throw new InvalidDataException("Mihomo 官方发布包内容不合规。");
                await using var source = entry.Open();
                await using var target = new FileStream(image, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await CopyBoundedAsync(source, target, MaximumImage, ct);
            }
            File.Delete(archive);
            string digest;
            await using (var written = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read))
                digest = Convert.ToHexString(await SHA256.HashDataAsync(written, ct)).ToLowerInvariant();
            await File.WriteAllTextAsync(image + ".sha256", digest, ct);
            Directory.Move(staging, generation);
        }
        catch
        {
            try { Directory.Delete(staging, true); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Fetches the release record and its archive through the connected local proxy, then the
    /// system proxy, then directly; only a network failure moves on to the next route. The archive
    /// must match the digest that the release declares.
    /// </summary>
    private static async Task DownloadAsync(string version, string archive, int? connectedProxyPort, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var route in Enum.GetValues<DownloadRoute>())
        {
            if (route == DownloadRoute.Local && connectedProxyPort is not (>= 1 and <= 65535)) continue;
            using var http = new HttpClient(new SocketsHttpHandler
            {
                UseProxy = route != DownloadRoute.Direct,
                Proxy = route == DownloadRoute.Local ? new WebProxy(IPAddress.Loopback.ToString(), connectedProxyPort!.Value) : null
            }) { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Dordator");
            try
            {
                using var release = JsonDocument.Parse(await http.GetStringAsync(ReleaseRecord + version, ct));
                var digest = OfficialDigest(release.RootElement, version);
                var url = release.RootElement.GetProperty("assets").EnumerateArray()
                    .Single(a => a.GetProperty("name").GetString() == ArchiveName(version))
                    .GetProperty("browser_download_url").GetString();
                if (!Uri.TryCreate(url, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidDataException("Mihomo 上游下载地址无效。");
                using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(archive, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                await CopyBoundedAsync(body, target, MaximumArchive, ct);
                target.Position = 0;
                if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(target, ct), Convert.FromHexString(digest)))
                    throw new InvalidDataException("Mihomo 官方发布包摘要不匹配。");
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                last = e;
            }
        }
        throw new IOException("Mihomo 官方发布包无法下载。", last);
    }
}
