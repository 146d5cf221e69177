namespace Dordator.Client.Runtime;

// Members that ClientController.Providers.cs calls on the rewrite engine.
internal sealed partial class RewriteManager
{
    /// <summary>
    /// Deletes now the run folders that earlier sessions left (each holds a copy of the key), a
    /// cleanup otherwise left to the next stop; the current run's folder stays.
    /// </summary>
    internal void SkipDeferredCleanup()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var run in Directory.EnumerateDirectories(Folder, "run-*"))
        {
            if (string.Equals(run, runDirectory, StringComparison.OrdinalIgnoreCase)) continue;
            try { Directory.Delete(run, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Forgets the run folder of a session that no longer runs.</summary>
    internal void DiscardConnectionEpoch()
    {
        if (!IsRunning) DeleteRunDirectory();
    }
}

// The settings version, the cache refetch and the commit of a settings handoff.
internal sealed partial class RewriteManager
{
    private long version;
    private volatile bool refetchRequested;
    private bool handoffHeld;
    private byte[]? handoffPrevious;

    /// <summary>Moves on with every committed settings change.</summary>
    internal long Version => Interlocked.Read(ref version);

    /// <summary>Refuses a change built against another settings version.</summary>
    internal void RequireVersion(long expected)
    {
        if (expected != Version) throw new InvalidOperationException(Dordator.Client.Localization.L.AccountSnapshotStale);
    }

    /// <summary>The running engine was asked to fetch its cached scripts again and has not yet.</summary>
    internal bool HasGeoRevalidationPending => refetchRequested;

    /// <summary>The running engine works from a script cache.</summary>
    internal bool HasGeoRewrite => IsRunning && Directory.Exists(ScriptCacheDirectory);

    /// <summary>Why the engine runs degraded: its cache cannot be read, or a refetch is still owed.</summary>
    internal string? DegradationReason =>
        CacheWarning ?? (refetchRequested ? "The rewrite engine has not fetched its scripts again yet." : null);

    /// <summary>True when the stored settings could not be read when the last handoff replaced them.</summary>
    internal bool StoredPreferenceWasSemanticallyRepaired { get; private set; }

    /// <summary>Clears the script cache; a running engine then owes a refetch.</summary>
    internal async Task RequestGeoCacheRefetch(CancellationToken ct)
    {
        await ClearScriptCacheAsync(ct).ConfigureAwait(false);
        refetchRequested = IsRunning;
    }

    /// <summary>The owed refetch was served.</summary>
    internal void RefetchServed() => refetchRequested = false;

    /// <summary>
    /// Writes <paramref name="handoff"/> as the settings, keeping the file it replaces until the
    /// commit is prepared and settled (or rolled back).
    /// </summary>
    internal async Task PreserveCoreHandoffAsync(RewriteSettings handoff, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            handoffPrevious = File.Exists(SettingsPath) ? await File.ReadAllBytesAsync(SettingsPath, ct).ConfigureAwait(false) : null;
            handoffHeld = true;
        }
        finally { gate.Release(); }
        try
        {
            await LoadSettingsAsync(ct).ConfigureAwait(false);
            StoredPreferenceWasSemanticallyRepaired = false;
        }
        catch (InvalidDataException) { StoredPreferenceWasSemanticallyRepaired = true; }
        await SaveSettingsAsync(handoff, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The commit of the held handoff; copies an interrupted save left are removed now. Throws
    /// without a handoff.
    /// </summary>
    internal RuntimeSettingsCommitPreparation PrepareSettingsCommit()
    {
        if (!handoffHeld) throw new InvalidOperationException("No rewrite settings change is being committed.");
        var removed = false;
        if (Directory.Exists(Folder))
        {
            foreach (var stale in Directory.EnumerateFiles(Folder, Path.GetFileName(SettingsPath) + ".*.tmp"))
            {
                File.Delete(stale);
                removed = true;
            }
        }
        return new RuntimeSettingsCommitPreparation(SettingsPath, handoffPrevious, removed, () =>
        {
            handoffHeld = false;
            handoffPrevious = null;
            Interlocked.Increment(ref version);
        });
    }

    /// <summary>Puts back the settings file the held handoff replaced.</summary>
    internal async Task RollbackHandoffAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!handoffHeld) return;
            if (handoffPrevious is null) File.Delete(SettingsPath);
            else await File.WriteAllBytesAsync(SettingsPath, handoffPrevious).ConfigureAwait(false);
            handoffHeld = false;
            handoffPrevious = null;
        }
        finally { gate.Release(); }
    }

    /// <summary>The name of the running engine's session (its run folder); null when none runs.</summary>
    internal async Task<string?> ResolveOwnedSessionIdAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { return child is null || runDirectory is null ? null : Path.GetFileName(runDirectory); }
        finally { gate.Release(); }
    }
}
