/*
 * Runs the rewrite engine as one child process and manages its settings and root certificate. The
 * settings are stored as JSON. The certificate is self-signed, and its private key is kept on disk
 * only through Dpapi.Transform. The gate semaphore keeps certificate install and removal, start,
 * stop and cache clearing from overlapping. Settings load, save and certificate export run outside
 * the gate. StartAsync needs the files that InstallCertificateAsync writes, prepares a fresh run
 * directory and launches WatchAsync. WatchAsync forwards notification lines and raises
 * UnexpectedExit when the process ends while stopping is false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dordator.Client.Storage;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The rewrite engine's settings, its root certificate and its process: the engine is the bundled
/// helper that rewrites HTTP(S) traffic between the core and the internet, run with the
/// configuration that <see cref="RewriteSettings.GenerateConfig"/> writes.
/// </summary>
internal sealed partial class RewriteManager
{
    /// <summary>The engine's executable in the native folder of the installation.</summary>
    internal const string EngineBinary = "rewrite-engine.exe";
    // Output lines of the engine that carry a script notification.
    private const string NotificationPrefix = "RELAYDESK_NOTIFICATION ";

    /// <summary>
    /// A count of one turns the semaphore into a lock that can be held across awaits.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set by StartAsync after launch and cleared only by a StopAsync that saw the process exit. An
    /// engine that exits on its own stays here, so a new start is refused until StopAsync runs.
    /// </summary>
    private RewriteChild? child;
    private string? runDirectory;
    /// <summary>
    /// Set before termination, so that WatchAsync can tell a requested stop from an exit the
    /// manager did not ask for.
    /// </summary>
    private bool stopping;

    /// <summary>Raised when the engine exits without being stopped.</summary>
    internal event Action? UnexpectedExit;

    /// <summary>
    /// IsRunning also checks HasExited, so it turns false as soon as the process ends, even while
    /// child is still set.
    /// </summary>
    internal bool IsRunning => child is { } running && !HasExited(running);
    /// <summary>An engine this manager started and has not yet stopped, running or not.</summary>
    internal bool HasOwnedSession => child is not null;
    internal bool HasRuntimeSession => IsRunning;

    /// <summary>
    /// The settings file, the script cache and every run directory are derived from this folder.
    /// </summary>
    private string Folder => Path.Combine(directory, baa.dli.aEU());
    private string SettingsPath => Path.Combine(Folder, "settings.json");
    private string ScriptCacheDirectory => Path.Combine(Folder, "scripts");

    internal async Task<RewriteSettings> LoadSettingsAsync(CancellationToken ct)
    {
        byte[] bytes;
        // A missing file or folder yields default settings, so a first run needs no settings file.
        try { bytes = await File.ReadAllBytesAsync(SettingsPath, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return new RewriteSettings(); }
        // The size limit is checked before parsing, so oversized input is never deserialized.
        if (bytes.Length > 2 * RewriteSettings.MaximumRulesBytes) throw new InvalidDataException("The rewrite settings are too large.");
        // A file holding JSON null deserializes to null, which also falls back to defaults.
        try { return JsonSerializer.Deserialize<RewriteSettings>(bytes) ?? new RewriteSettings(); }
        catch (JsonException error) { throw new InvalidDataException("The rewrite settings are damaged.", error); }
    }

    /// <summary>Checks the settings, then writes them; <paramref name="validateCommit"/> runs just before the file is replaced.</summary>
    internal async Task SaveSettingsAsync(RewriteSettings settings, CancellationToken ct, Action? validateCommit = null)
    {
        // The generated bytes are thrown away. The call only makes invalid settings throw before
        // any file is touched.
        settings.GenerateConfig();
        Directory.CreateDirectory(Folder);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings);
        // A new name per call, so two saves never share a temporary file.
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
            // validateCommit may throw to abort. The old settings file then stays as it was, and
            // finally removes the temporary file.
            validateCommit?.Invoke();
            // After a successful move the temporary file no longer exists, so the finally block
            // deletes nothing.
            File.Move(temporary, SettingsPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>The settings are valid when the engine's configuration can be generated from them.</summary>
    internal Task ValidateAsync(RewriteSettings settings, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        settings.GenerateConfig();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates the engine's root certificate when it has none, stores it (its key protected for
    /// the current user) and trusts it in the user's root store.
    /// </summary>
    internal async Task<X509Certificate2> InstallCertificateAsync(CancellationToken ct, Action? check = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath)!);
            byte[] data;
            // An existing certificate is reused only when both its file and its key file exist. If
            // either is missing, a new pair replaces both.
            if (File.Exists(CertificatePath) && File.Exists(KeyPath))
                data = await File.ReadAllBytesAsync(CertificatePath, ct).ConfigureAwait(false);
            else
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=Dordator Rewrite Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as a CA with path length 0, as a critical extension. It
                // can sign end certificates but no intermediate CA.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                var now = DateTimeOffset.UtcNow;
                // Validity starts a day back, so a clock running slightly behind still accepts the
                // certificate, and runs for ten years.
                using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
                data = created.Export(X509ContentType.Cert);
                var privateKey = key.ExportPkcs8PrivateKey();
                try
                {
                    // The last cancellation point of the creation path. The writes below use
                    // CancellationToken.None, so once writing starts both files are attempted.
                    ct.ThrowIfCancellationRequested();
                    await File.WriteAllBytesAsync(KeyPath, Dpapi.Transform(privateKey, true), CancellationToken.None).ConfigureAwait(false);
                    await File.WriteAllBytesAsync(CertificatePath, data, CancellationToken.None).ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(privateKey); }
            }
            // check can still abort before the certificate store is changed. Files written above
            // are kept.
            check?.Invoke();
            // The certificate is returned undisposed, so the caller owns it.
            var certificate = X509CertificateLoader.LoadCertificate(data);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            return certificate;
        }
        finally { gate.Release(); }
    }

    /// <summary>Writes the root certificate (without its key) to a file the user chose.</summary>
    internal async Task ExportCertificateAsync(string path, CancellationToken ct, Action? check = null)
    {
        byte[] data;
        try { data = await File.ReadAllBytesAsync(CertificatePath, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        { throw new InvalidOperationException("Install the rewrite certificate first.", e); }
        // Loading parses the stored bytes, so a damaged file fails before the destination path is
        // even examined.
        using var certificate = X509CertificateLoader.LoadCertificate(data);
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("The certificate needs an absolute file destination.");
        var target = Path.GetFullPath(path);
        // The temporary file sits in the target's own folder, so the final move happens within one
        // directory.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, ".dordator-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Re-exported as a bare certificate, so the result never holds a private key.
            await File.WriteAllBytesAsync(temporary, certificate.Export(X509ContentType.Cert), ct).ConfigureAwait(false);
            check?.Invoke();
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal async Task RemoveCertificateAsync(CancellationToken ct, Action? check = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            check?.Invoke();
            // Hands off to the parameterless overload while the gate is still held.
            await RemoveCertificateAsync().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Starts the engine with the settings' configuration and the root certificate; notifications
    /// that its scripts print go to <paramref name="notifications"/>.
    /// </summary>
    internal async Task StartAsync(RewriteSettings settings, CancellationToken ct, Action<ScriptNotificationEvent>? notifications = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (child is not null) throw new InvalidOperationException("The rewrite engine is already running.");
            // Both files are required. A start never creates a certificate itself.
            if (!File.Exists(CertificatePath) || !File.Exists(KeyPath))
                throw new InvalidOperationException("Install the rewrite certificate first.");
            // A unique run directory per start keeps the configuration and the decrypted key of
            // one run apart from any other.
            var run = Path.Combine(Folder, "run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(run);
            runDirectory = run;
            var configuration = Path.Combine(run, "config.json");
            var keyFile = Path.Combine(run, "root.key");
            await File.WriteAllBytesAsync(configuration, settings.GenerateConfig(), ct).ConfigureAwait(false);
            // The key is decrypted and written in plain form into the run directory for the
            // engine. The buffer is zeroed right after the write.
            var privateKey = Dpapi.Transform(await File.ReadAllBytesAsync(KeyPath, ct).ConfigureAwait(false), false);
            try { await File.WriteAllBytesAsync(keyFile, privateKey, ct).ConfigureAwait(false); }
            finally { CryptographicOperations.ZeroMemory(privateKey); }
            Directory.CreateDirectory(ScriptCacheDirectory);
            ct.ThrowIfCancellationRequested();
            // Cleared here so that a stop requested for an earlier engine does not silence this
            // one's exit report.
            stopping = false;
            var started = RewriteChild.Start(Path.Combine(InstallationLayout.NativeDirectory, EngineBinary), run,
                ["--config", configuration, "--ca-cert", CertificatePath, "--ca-key", keyFile, "--script-cache", ScriptCacheDirectory]);
            // child is assigned only after the launch succeeded.
            child = started;
            // Not awaited on purpose. The watcher runs for the whole life of the process.
            _ = WatchAsync(started, notifications);
        }
        catch
        {
            // Removes the directory that runDirectory names, so a failed start does not leave the
            // decrypted key behind.
            DeleteRunDirectory();
            throw;
        }
        finally { gate.Release(); }
    }

    internal async Task StopAsync()
    {
        // Takes no token, so a stop always waits for the gate.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (child is not { } running) return;
            stopping = true;
            running.Terminate();
            // If the process does not exit within 10 seconds, the wait's cancellation becomes a
            // TimeoutException. child and the run directory are then left in place, so a later
            // StopAsync tries again.
            try { await running.WaitForExitAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw new TimeoutException("The rewrite engine did not stop."); }
            running.Dispose();
            child = null;
            DeleteRunDirectory();
        }
        finally { gate.Release(); }
    }

    /// <summary>Deletes the scripts the engine downloaded and cached; returns how many there were.</summary>
    internal async Task<int> ClearScriptCacheAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(ScriptCacheDirectory)) return 0;
            // GetFiles lists top-level files only. Subfolders are neither counted nor removed. A
            // failing delete ends the call with the earlier files already gone.
            var files = Directory.GetFiles(ScriptCacheDirectory);
            foreach (var file in files) File.Delete(file);
            return files.Length;
        }
        finally { gate.Release(); }
    }

    private async Task WatchAsync(RewriteChild running, Action<ScriptNotificationEvent>? notifications)
    {
        try
        {
            // ReadLineAsync returns null when the output ends, which ends the loop. Lines are read
            // even when there is no callback.
            while (await running.Output.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (notifications is null || !line.StartsWith(NotificationPrefix, StringComparison.Ordinal)) continue;
                try
                {
                    // The JSON starts right after the prefix. A depth limit of 64 bounds the
                    // parse, and malformed or invalid notifications are dropped while reading goes
                    // on.
                    using var document = JsonDocument.Parse(line[NotificationPrefix.Length..], new JsonDocumentOptions { MaxDepth = 64 });
                    notifications(ScriptNotificationParser.Parse(document.RootElement));
                }
                catch (Exception error) when (error is JsonException or InvalidDataException) { }
            }
            // The loop ends when the output closes, so the watcher then waits for the process
            // itself to end.
            await running.WaitForExitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception) { }
        // Raised only when no stop was requested and child still refers to this process. After
        // StopAsync clears child, or a newer start replaces it, nothing is raised.
        if (!stopping && ReferenceEquals(child, running)) UnexpectedExit?.Invoke();
    }

    private void DeleteRunDirectory()
    {
        if (runDirectory is null) return;
        // Deletion is best effort. I/O and permission errors are ignored, and the field is cleared
        // either way.
        try { Directory.Delete(runDirectory, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        runDirectory = null;
    }

    private static bool HasExited(RewriteChild running)
    {
        // An InvalidOperationException, raised when no process is associated, counts as exited.
        try { return running.Process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }
}
