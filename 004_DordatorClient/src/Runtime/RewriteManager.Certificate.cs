using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dordator.Client.Runtime;

/// <summary>
/// The rewrite engine's own root certificate: the engine keeps it, with its key, in its folder
/// under the client's data and trusts it in the user's root store while it rewrites HTTPS.
/// </summary>
internal sealed partial class RewriteManager : IAsyncDisposable
{
    private readonly string directory;

    internal RewriteManager(string directory) => this.directory = Path.GetFullPath(directory);

    private string CertificatePath => Path.Combine(directory, baa.dli.aEU(), baa.dli.aMQ());
    private string KeyPath => Path.Combine(directory, baa.dli.aEU(), baa.dli.aMq());

    /// <summary>Removes the certificate from the user's root store, then its files.</summary>
    internal async Task RemoveCertificateAsync()
    {
        await RemoveCertificateForUninstallAsync().ConfigureAwait(false);
        File.Delete(CertificatePath);
        File.Delete(KeyPath);
    }

    /// <summary>
    /// Removes the certificate from the user's root store and leaves its files to the uninstaller's
    /// data removal. Only the certificate whose bytes the engine stored is removed.
    /// </summary>
    internal async Task RemoveCertificateForUninstallAsync()
    {
        byte[] data;
        try { data = await File.ReadAllBytesAsync(CertificatePath).ConfigureAwait(false); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return; }
        using var certificate = X509CertificateLoader.LoadCertificate(data);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var installed in store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false))
        {
            using (installed)
                if (installed.RawDataMemory.Span.SequenceEqual(data)) store.Remove(installed);
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
