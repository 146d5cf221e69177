using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

/// <summary>
/// The journal a session of the system proxy leaves in the recovery folder (the one
/// <see cref="SystemProxyManager"/> writes): recovered settings count as committed only once it
/// is gone.
/// </summary>
internal static class RecoveryJournal
{
    /// <summary>
    /// Throws while the journal, or a temporary copy of it, still stands in
    /// <paramref name="directory"/>, or while the protected key at <paramref name="keyPath"/>
    /// cannot be read.
    /// </summary>
    internal static void RequireConnectionPolicyCommitted(string directory, string keyPath)
    {
        var journal = Path.Combine(directory, baa.dli.aOe());
        if (File.Exists(journal) ||
            (Directory.Exists(directory) &&
             Directory.EnumerateFiles(directory, Path.GetFileName(journal) + ".*.tmp").Any()))
        {
            throw new InvalidOperationException(L.ProxyRecoveryRequiresReview);
        }
        if (File.Exists(keyPath))
        {
            using var key = File.OpenRead(keyPath);
        }
    }
}
