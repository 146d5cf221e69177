/*
 * Routes every call through UserDataRepair, passing the root directory, a group name and a
 * callback that opens a fresh DpapiCredentialStore on whatever path UserDataRepair supplies. Save
 * and delete first run a session load for the same scope, then write with the flags true and
 * false.
 */
using System.Security.Cryptography;
using System.Text;
using Dordator.Client.Backend;

namespace Dordator.Client.Storage;

internal sealed class RepairingCredentialStore(string directory) : ICredentialStore
{
    /// <summary>
    /// Kept as given; the inner store normalizes the path it is handed.
    /// </summary>
    private string Directory = directory;

    /// <summary>
    /// Equals the inner store's file name without CryptoPolicy.Suffix: kind, infix, then 64 hex
    /// characters.
    /// </summary>
    private static string Group(string kind, string scope) =>
        kind + CryptoPolicy.GroupInfix +
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));

    /// <summary>
    /// Each call builds a new inner store, so its semaphore guards only that call.
    /// </summary>
    public Task<DeviceIdentity?> LoadDeviceAsync(string scope, CancellationToken ct = default) =>
        UserDataRepair.ReadAsync(
            Directory,
            Group(CryptoPolicy.KindDevice, scope),
            path => new DpapiCredentialStore(path).LoadDeviceAsync(scope, ct),
            ct);

    public Task<PanelSession?> LoadSessionAsync(string scope, CancellationToken ct = default) =>
        UserDataRepair.ReadAsync(
            Directory,
            Group(CryptoPolicy.KindSession, scope),
            path => new DpapiCredentialStore(path).LoadSessionAsync(scope, ct),
            ct);

    public async Task SaveSessionAsync(string scope, PanelSession session, CancellationToken ct = default)
    {
        // The result is discarded, but an exception from this load stops the save before anything
        // is written.
        await LoadSessionAsync(scope, ct);
        await UserDataRepair.WriteAsync(
            Directory,
            Group(CryptoPolicy.KindSession, scope),
            path => new DpapiCredentialStore(path).SaveSessionAsync(scope, session, ct),
            ct,
            true,
            false);
    }

    public async Task DeleteSessionAsync(string scope, CancellationToken ct = default)
    {
        // As in the save, a failing load here prevents the delete.
        await LoadSessionAsync(scope, ct);
        await UserDataRepair.WriteAsync(
            Directory,
            Group(CryptoPolicy.KindSession, scope),
            path => new DpapiCredentialStore(path).DeleteSessionAsync(scope, ct),
            ct,
            true,
            false);
    }
}
