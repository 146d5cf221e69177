/*
 * Drives a three-step Windows self-update: checking for a release, downloading its installer, and
 * launching it. CheckAsync decodes and verifies a release and keeps it as the pending offer.
 * DownloadAsync streams that offer's installer into a locked-down state directory and checks its
 * size and SHA-256 digest. It keeps the finished file open as proof of a verified download, which
 * InstallAsync needs before it runs the installer. One semaphore serializes all three calls and
 * Dispose, so offer and download state change only under it.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;
public sealed partial class WindowsUpdateManager : IDisposable
{
    private readonly ClientIdentity identity;
    private readonly Func<byte[]> publicKey;
    private readonly Func<CancellationToken, Task<JsonElement>> fetchRelease;
    private readonly string stateDirectory;
    private readonly HttpClient http;
    private readonly Func<string, Uri, Uri, Task> markDownload;
    private readonly Func<string, CancellationToken, Task> openInstaller;
    /// <summary>
    /// Admits one operation at a time; every public method takes it before touching offer or
    /// downloaded.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into download and install tokens, so disposal aborts work
    /// already in flight.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Holds a release only after it passed the trust check in CheckAsync; DownloadAsync refuses to
    /// run without it.
    /// </summary>
    private ManagedWindowsRelease? offer;
    /// <summary>
    /// Open read handle on the verified installer, shared for reading only, so other writers are
    /// shut out while it is held.
    /// </summary>
    private FileStream? downloaded;
    private bool disposed;

    public WindowsUpdateManager(ClientIdentity identity,
        Func<CancellationToken, Task<JsonElement>> fetchRelease,
        string stateDirectory, Func<int?>? activePort = null)
        : this(identity, fetchRelease, stateDirectory, activePort, null)
    {
    }

    internal WindowsUpdateManager(ClientIdentity identity,
        Func<CancellationToken, Task<JsonElement>> fetchRelease,
        string stateDirectory, HttpMessageHandler? transport, Func<string, Uri, Uri, Task> markDownload,
        Func<string, CancellationToken, Task> openInstaller,
        Func<byte[]>? publicKey = null)
    {
        // Falls back to the built-in release key when no key source is injected.
        this.publicKey = publicKey ?? WindowsReleaseTrust.PublicKey;
        this.identity = identity;
        this.fetchRelease = fetchRelease;
        this.stateDirectory = stateDirectory;
        this.markDownload = markDownload;
        this.openInstaller = openInstaller;
        // No overall timeout, because DownloadAsync applies its own idle limit to each read
        // instead.
        http = new HttpClient(transport)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<WindowsUpdateStatus> CheckAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Clears any earlier offer and deletes its download, so a failed check leaves nothing
            // pending.
            Reset();
            var release = ManagedWindowsRelease.Decode(await fetchRelease(ct), identity);
            if (release.HasUpdate)
            {
                // Runs before offer is assigned, so a release that fails verification is never
                // stored.
                WindowsReleaseTrust.Verify(identity, release, publicKey());
                offer = release;
            }
            // The message follows the flags, e.g. Enabled true and HasUpdate false gives NoUpdate;
            // a disabled channel gives UnavailableChannel.
            return new(release.Enabled, release.HasUpdate, release.HasUpdate,
                release.Version, release.Build.ToString(CultureInfo.InvariantCulture), release.Notes,
                release.HasUpdate ? L10n.UpdateReady :
                    release.Enabled ? L10n.NoUpdate : L10n.UnavailableChannel);
        }
        finally { gate.Release(); }
    }

    public async Task DownloadAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var source = offer?.Download ?? throw new InvalidOperationException(L10n.UpdateOfferMissing);
            // A second call after a successful download returns without fetching again.
            if (downloaded is not null) return;
            // Linking with stopping lets Dispose cancel a transfer that holds the gate.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
            ct = linked.Token;
            var directory = CreateDownloadDirectory();
            var temporary = Path.Combine(directory, L10n.UpdateTemporaryFile);
            var final = Path.Combine(directory, L10n.UpdateInstallerFile);
            var finalPublished = false;
            try
            {
                using var response = await http.GetAsync(source,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var finalUri = response.RequestMessage?.RequestUri ?? source;
                await using (var content = await response.Content.ReadAsStreamAsync(ct))
                {
                    // FileMode.CreateNew fails if the file exists, so any leftover temporary file
                    // is removed first.
                    File.Delete(temporary);
                    await using (var file = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 81920, true))
                    {
                        using var transferLimiter = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buffer = new byte[81920];
                        while (true)
                        {
                            // Re-arming before each read makes this an idle limit: a transfer can
                            // take hours but fails if one read stalls for 15 minutes.
                            transferLimiter.CancelAfter(TimeSpan.FromMinutes(15));
                            var bytes = await content.ReadAsync(buffer, transferLimiter.Token);
                            if (bytes == 0) break;
                            hash.AppendData(buffer, 0, bytes);
                            await file.WriteAsync(buffer.AsMemory(0, bytes), ct);
                        }
                        // Rejects an empty body, or one whose length differs from Content-Length,
                        // e.g. a header of 1000 with 900 bytes received.
                        if (file.Length == 0 ||
                            response.Content.Headers.ContentLength is long length &&
                            length != file.Length)
                            throw new InvalidDataException(L10n.InvalidUpdateTransfer);
                        // Digest of the streamed bytes against the offer's hex SHA-256, compared
                        // in fixed time.
                        if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),
                            Convert.FromHexString(offer!.Sha256)))
                            throw new InvalidDataException(L10n.InvalidUpdateDigest);
                    }
                }

                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Publishes the installer only after both checks pass, overwriting any earlier
                    // file of the same name.
                    File.Move(temporary, final, true);
                    finalPublished = true;
                    await markDownload(final, source, finalUri);
                    ct.ThrowIfCancellationRequested();
                    // Reopened read-only with shared reading, then hashed again, so the kept
                    // handle is proven to match the file now on disk.
                    var stream = new FileStream(final, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        var actual = await SHA256.HashDataAsync(stream, ct);
                        if (!CryptographicOperations.FixedTimeEquals(actual,
                            Convert.FromHexString(offer!.Sha256)))
                            throw new InvalidDataException(L10n.InvalidUpdateDigest);
                        downloaded = stream;
                        ResourceReadHandler.Confirm(response);
                    }
                    catch
                    {
                        stream.Dispose();
                        throw;
                    }
                }
                catch
                {
                    // Removes the published installer if marking, reopening or the second digest
                    // check fails.
                    if (finalPublished) DeleteIfPossible(final);
                    throw;
                }
            }
            finally
            {
                // Runs on every path; after a successful move the temporary file is already gone.
                DeleteIfPossible(temporary);
            }
        }
        finally
        {
            // If Dispose ran while this call held the gate, its cleanup is done here instead.
            if (disposed) Reset();
            gate.Release();
        }
    }

    public async Task InstallAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Requires a verified download from DownloadAsync, not just an offer.
            if (downloaded is null) throw new InvalidOperationException(L10n.NoVerifiedUpdate);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
            linked.Token.ThrowIfCancellationRequested();
            // The handle is still open here, so the installer file cannot be rewritten before it
            // is launched.
            await openInstaller(downloaded.Name, linked.Token);
            // Offer and handle are cleared only after the launcher returns; the installer file
            // itself is kept.
            downloaded.Dispose();
            downloaded = null;
            offer = null;
        }
        finally
        {
            if (disposed) Reset();
            gate.Release();
        }
    }

    /// <summary>
    /// Builds the per-user auto-update directory under stateDirectory and returns its full path.
    /// </summary>
    private string CreateDownloadDirectory()
    {
        var path = Path.GetFullPath(Path.Combine(stateDirectory, ProductContract.StateDirectory,
            ProductContract.WindowsAutoUpdateStateDirectory));
        // Walks from the target up to the root and rejects any existing level that is a reparse
        // point, such as a junction or symlink.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException(L10n.UpdateDirectoryMustResolveToRegular);
        }
        var security = new DirectorySecurity();
        // Blocks inherited rules and keeps no copies, so only the three rules below apply.
        security.SetAccessRuleProtection(true, false);
        using var identity = WindowsIdentity.GetCurrent();
        var sids = new[]
        {
            identity.User!,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        };
        // Grants full control, inherited by subfolders and files, to the current user, LocalSystem
        // and Administrators.
        foreach (var sid in sids)
            security.AddAccessRule(new FileSystemAccessRule(sid,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
        return path;
    }

    /// <summary>
    /// Drops the offer and closes and deletes any verified download; callers hold the gate.
    /// </summary>
    private void Reset()
    {
        offer = null;
        if (downloaded is null) return;
        var path = downloaded.Name;
        downloaded.Dispose();
        downloaded = null;
        DeleteIfPossible(path);
    }

    private static void DeleteIfPossible(string path)
    {
        // Cleanup is best-effort, so a locked or protected file does not hide the error that led
        // here.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stopping.Cancel();
        http.Dispose();
        // Cleans up only if no operation is running; otherwise that operation's finally block
        // calls Reset after seeing disposed.
        if (gate.Wait(0))
        {
            try { Reset(); }
            finally { gate.Release(); }
        }
    }
}
