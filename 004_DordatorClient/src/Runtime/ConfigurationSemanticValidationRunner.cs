/*
 * Runs one check at a time under a gate. Each check writes the projected YAML and the custom geo
 * files into a fresh GUID-named folder, starts the verified core on it, and collects its output.
 * The process field is shared with StopAsync and DisposeAsync so a running core can be killed from
 * outside. Every exit path stops the process, deletes the folder and releases the gate, in that
 * order.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// Checks a configuration with the bundled core's own test mode (<c>-t</c>): the projected
/// configuration and the geo files it uses are written to a run folder under the client's data
/// directory, the core reads them and exits, and a non-zero exit refuses the configuration with
/// what the core printed. The folder and the process are removed when the check ends.
/// </summary>
internal sealed class ConfigurationSemanticValidationRunner(string directory) : IConfigurationSemanticValidationRunner
{
    /// <summary>
    /// A core that is still running 30 seconds after the wait begins turns the check into a
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The cap counts characters. Each line is cut to the room left and then gets a newline, so the
    /// text can end one character past 16384. After that, further lines are dropped.
    /// </summary>
    private const int MaximumOutput = 16 * 1024;
    /// <summary>
    /// The path is made absolute once, and every run folder is a subfolder of it. StopAsync and
    /// DisposeAsync delete this whole tree.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetFullPath(directory), "semantic-validation");
    /// <summary>
    /// One permit, so checks never overlap. StopAsync also waits here, so it cannot delete the tree
    /// while a check is writing to it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set only while a check's core runs. StopProcessAsync clears it.
    /// </summary>
    private Process? process;

    /// <summary>A running check, or a run folder that an earlier check could not remove.</summary>
    public bool NeedsCleanup => process is not null || Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any();

    /// <summary>
    /// This entry point can apply a proposed geo change and uses the user's selected core.
    /// </summary>
    public Task<IReadOnlyList<string>> ValidateAsync(JsonObject configuration, GeoResourceStore geoStore, CancellationToken ct,
        GeoResourceChange? proposed = null) => RunAsync(configuration, geoStore, proposed, null, ct);

    /// <summary>
    /// This entry point pins the core version and never applies a proposed geo change.
    /// </summary>
    public Task<IReadOnlyList<string>> ValidateWithCoreAsync(JsonObject configuration, GeoResourceStore geoStore, CancellationToken ct,
        string coreVersion) => RunAsync(configuration, geoStore, null, coreVersion, ct);

    private async Task<IReadOnlyList<string>> RunAsync(JsonObject configuration, GeoResourceStore geoStore,
        GeoResourceChange? proposed, string? coreVersion, CancellationToken ct)
    {
        // If ct cancels this wait, the exception leaves before the try block, so the permit that
        // was never taken is not released.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // The N format gives 32 hex digits with no hyphens, so the folder name is unique and needs
        // no escaping.
        var run = Path.Combine(root, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(run);
            var configurationPath = Path.Combine(run, "config.yaml");
            await File.WriteAllTextAsync(configurationPath,
                NodeDetectionCoreConfiguration.Serialize(ConfigurationSemanticValidation.Project(configuration)), ct).ConfigureAwait(false);
            // The lease reflects the proposed change, if any. await using keeps it open until the
            // method ends, which is after the core has exited.
            await using var lease = await geoStore.AcquireAsync(null, false, proposed, ct).ConfigureAwait(false);
            foreach (var resource in lease.CustomResources)
            {
                // A throwaway source with an empty name and a file root exists only to reuse its
                // FileName for this kind and format.
                var name = new GeoResourceSource(string.Empty, resource.Descriptor.Kind, resource.Descriptor.Format,
                    new Uri("file:///")).FileName;
                // FileMode.Create overwrites, so two resources that map to the same name leave
                // only the later content.
                await using var file = new FileStream(Path.Combine(run, name), FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, true);
                await resource.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            }
            // With no pinned version, the user's current selection decides which core runs. That
            // version is also what CoreImageUnavailable reports.
            var version = coreVersion ?? UserCoreSelection.Selected;
            MihomoDistribution distribution;
            FileStream opened;
            try
            {
                distribution = MihomoDistribution.Resolve(InstallationLayout.NativeDirectory, version,
                    InstallationLayout.DesktopManagedNativeDirectory);
                opened = await distribution.OpenVerifiedAsync(ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                throw new CoreImageUnavailable(version, error);
            }
            // The verified executable stays open, so it cannot be replaced while the check uses it.
            await using var executable = opened;
            // Redirecting standard output and error requires UseShellExecute to be false. The run
            // folder is also the working directory.
            var start = new ProcessStartInfo(distribution.Executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = run,
            };
            // ArgumentList quotes each item separately, so a run path containing spaces reaches
            // the core intact.
            foreach (var argument in new[] { "-t", "-d", run, "-f", configurationPath }) start.ArgumentList.Add(argument);
            var output = new StringBuilder();
            // Both stream events call this from their own threads, so the lock keeps appends from
            // interleaving. A null line marks the end of a stream.
            void Collect(string? line)
            {
                if (line is null) return;
                lock (output)
                    if (output.Length < MaximumOutput) output.Append(line.AsSpan(0, Math.Min(line.Length, MaximumOutput - output.Length))).Append('\n');
            }
            // The field is set before the wait, so the finally block can kill the core on every
            // exit path, including timeout and cancellation.
            process = Process.Start(start) ?? throw new InvalidOperationException(L.T("The core did not start."));
            process.OutputDataReceived += (_, e) => Collect(e.Data);
            process.ErrorDataReceived += (_, e) => Collect(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The linked token fires on the caller's cancellation or after 30 seconds, whichever
            // comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(CheckTimeout);
                try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(L.T("The core did not finish checking the configuration."));
                }
            }
            // A non-zero exit refuses the configuration. The printed text follows on a new line,
            // or the bare message is used when nothing was printed.
            if (process.ExitCode != 0)
            {
                string printed;
                // The lock guards against a reader event that is still appending.
                lock (output) printed = output.ToString().Trim();
                throw new InvalidDataException(L.T("The core refused the configuration.") +
                    (printed.Length == 0 ? "" : Environment.NewLine + printed));
            }
            // On success only the lease's warnings are returned, and the core's output is
            // discarded.
            return lease.Warnings;
        }
        finally
        {
            // The process is stopped first so it releases files in the folder before deletion. The
            // gate is released last, so the next check starts only after this cleanup. A folder
            // that fails to delete stays, and NeedsCleanup reports it.
            await StopProcessAsync().ConfigureAwait(false);
            DeleteFolder(run);
            gate.Release();
        }
    }

    /// <summary>The core a check asked for (by version; null is the default) cannot be opened.</summary>
    internal sealed class CoreImageUnavailable(string? version, Exception innerException)
        : InvalidOperationException(L.T("The selected core is not available."), innerException)
    {
        /// <summary>
        /// Holds the version that was tried. It is null when neither a pinned version nor a
        /// selection was given.
        /// </summary>
        internal string? Version { get; } = version;
    }

    /// <summary>
    /// True when the geo file of that name is bundled with the program: listed in the client's
    /// manifest of bundled geo files (CoreConfigurationPolicy.DefaultGeoHashesResource) and present
    /// beside the bundled core with the listed SHA-256.
    /// </summary>
    internal static async Task<bool> HasBundledGeoAsync(string name, CancellationToken ct)
    {
        // A build without the manifest resource has no bundled geo files, so the method answers
        // false.
        await using var manifest = typeof(ConfigurationSemanticValidationRunner).Assembly
            .GetManifestResourceStream(CoreConfigurationPolicy.DefaultGeoHashesResource);
        if (manifest is null) return false;
        var hashes = await System.Text.Json.JsonSerializer.DeserializeAsync<Dictionary<string, string>>(manifest, cancellationToken: ct)
            .ConfigureAwait(false);
        // A name that is not listed, or that contains a directory part, is refused. So only files
        // directly in NativeDirectory are hashed.
        if (hashes?.GetValueOrDefault(name) is not { } expected || Path.GetFileName(name) != name) return false;
        var path = Path.Combine(InstallationLayout.NativeDirectory, name);
        if (!File.Exists(path)) return false;
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        // ToHexString produces uppercase, and the comparison ignores case, so the manifest may
        // list either case.
        var actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
        return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Waiting on the gate lets a running check finish first. Then the whole tree is deleted,
        // including run folders left by earlier failed deletions.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopProcessAsync().ConfigureAwait(false);
            DeleteFolder(root);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// This path takes no gate. It kills the current core and deletes the whole tree directly.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopProcessAsync().ConfigureAwait(false);
        DeleteFolder(root);
    }

    private async Task StopProcessAsync()
    {
        // The field is taken and cleared first, so a second call finds null and returns at once.
        var running = process;
        process = null;
        if (running is null) return;
        try
        {
            // Kill(true) also ends the core's child processes. An InvalidOperationException for a
            // process already gone is ignored, and the handle is always disposed.
            if (!running.HasExited) running.Kill(true);
            await running.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
        finally { running.Dispose(); }
    }

    private static void DeleteFolder(string path)
    {
        try
        {
            // Deletion failures are ignored. A folder left behind still shows in NeedsCleanup.
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
