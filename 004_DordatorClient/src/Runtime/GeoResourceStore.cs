using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The user's chosen geo files: one selection per kind, each stored as its own file beside a
/// metadata file whose revision changes with every commit. A change is staged first and becomes
/// visible only when it is committed against the revision it was prepared from; files that a
/// lease still holds are kept until the lease is released.
/// </summary>
internal sealed class GeoResourceStore : IDisposable
{
    private const string InitialRevision = "0";
    private const int MaximumMetadataBytes = 1024 * 1024;
    private readonly string root;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<Guid, int> leases = [];

    internal GeoResourceStore(string directory) => root = Path.Combine(Path.GetFullPath(directory), "geo-resources");

    private string MetadataPath => Path.Combine(root, "selections.json");
    /// <summary>The selections file, which a save holds open to see that the store did not move.</summary>
    internal string MetadataFile => MetadataPath;
    private string AssetPath(Guid id) => Path.Combine(root, id.ToString("N") + ".bin");
    private string StagedPath(Guid id) => AssetPath(id) + ".staged";

    private sealed record Metadata(string Revision, GeoResourceSelection[] Selections);

    internal async Task<GeoResourceSnapshot> ReadAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return ReadCurrent(); }
        finally { gate.Release(); }
    }

    private GeoResourceSnapshot ReadCurrent()
    {
        if (!File.Exists(MetadataPath)) return new(InitialRevision, [], false, []);
        byte[] bytes = File.ReadAllBytes(MetadataPath);
        try
        {
            if (bytes.Length > MaximumMetadataBytes) throw new InvalidDataException();
            var stored = JsonSerializer.Deserialize<Metadata>(bytes) ?? throw new InvalidDataException();
            if (string.IsNullOrEmpty(stored.Revision) || stored.Selections is null
                || stored.Selections.Select(s => s.Kind).Distinct().Count() != stored.Selections.Length)
                throw new InvalidDataException();
            string[] warnings = [.. stored.Selections.Where(s => !File.Exists(AssetPath(s.Id)))
                .Select(s => "The local geo file for " + s.Kind + " is missing.")];
            return new(stored.Revision, stored.Selections, false, warnings);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or NotSupportedException)
        {
            // Unreadable metadata keeps a revision of its own bytes, so a repair is still checked
            // against what was read.
            return new(Convert.ToHexStringLower(SHA256.HashData(bytes)), [], true,
                ["Local Geo selection metadata could not be read."]);
        }
    }

    /// <summary>Stages a local file as the selection of its kind.</summary>
    internal async Task<GeoResourceChange> PrepareImportAsync(string path, GeoResourceKind kind, string? expectedRevision, CancellationToken ct)
    {
        byte[] data;
        await using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
        {
            if (file.Length <= 0 || file.Length > GeoResourceFormat.MaximumBytes(kind))
                throw new InvalidDataException("The geo file is empty or too large.");
            data = new byte[file.Length];
            await file.ReadExactlyAsync(data, ct).ConfigureAwait(false);
        }
        var inspection = GeoResourceFormat.Inspect(data, kind);
        var selection = Select(inspection, Path.GetFileName(path), GeoResourceOrigin.Local);
        return await StageAsync(expectedRevision, [(selection, data)], [kind], ct).ConfigureAwait(false);
    }

    /// <summary>Stages going back to the bundled file of one kind.</summary>
    internal Task<GeoResourceChange> PrepareDefaultAsync(GeoResourceKind kind, string? expectedRevision, CancellationToken ct) =>
        StageAsync(expectedRevision, [], [kind], ct);

    /// <summary>Stages going back to the bundled files of every kind.</summary>
    internal Task<GeoResourceChange> PrepareResetDefaultsAsync(string? expectedRevision, CancellationToken ct) =>
        StageAsync(expectedRevision, [], null, ct);

    /// <summary>
    /// Stages downloaded files. A download from a default source counts as a default remote
    /// selection, which an automatic refresh may later replace.
    /// </summary>
    internal Task<GeoResourceChange> PrepareRemoteAsync(GeoResourceDownloadBatch? batch, string? expectedRevision, CancellationToken ct, bool automatic)
    {
        ArgumentNullException.ThrowIfNull(batch);
        batch.CheckOpen();
        var now = DateTimeOffset.UtcNow;
        var items = batch.Items.Select(item => (Select(item.Inspection, item.Source.Address.Host,
                item.Source.IsFallback ? GeoResourceOrigin.DefaultRemote : GeoResourceOrigin.Remote) with
            {
                SourceKey = item.Source.Key,
                SourceUrlSha256 = item.Source.UrlSha256,
                LastCheckedAt = now,
            }, item.Bytes)).ToArray();
        return StageAsync(expectedRevision, items, [.. items.Select(i => i.Item1.Kind)], ct);
    }

    private static GeoResourceSelection Select(GeoResourceInspection inspection, string sourceName, GeoResourceOrigin origin) =>
        new(Guid.NewGuid(), inspection.Kind, inspection.Format, sourceName, DateTimeOffset.UtcNow, inspection.Size,
            inspection.Sha256, inspection.Categories) { Origin = origin };

    private async Task<GeoResourceChange> StageAsync(string? expectedRevision,
        IReadOnlyList<(GeoResourceSelection Selection, byte[] Data)> items, IReadOnlyCollection<GeoResourceKind>? replaced,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = ReadCurrent();
            if (expectedRevision is not null && before.Revision != expectedRevision)
                throw new InvalidOperationException("The local geo resources changed meanwhile.");
            Directory.CreateDirectory(root);
            var staged = new List<GeoResourceSelection>();
            try
            {
                foreach (var (selection, data) in items)
                {
                    await File.WriteAllBytesAsync(StagedPath(selection.Id), data, ct).ConfigureAwait(false);
                    staged.Add(selection);
                }
            }
            catch
            {
                foreach (var selection in staged) File.Delete(StagedPath(selection.Id));
                throw;
            }
            var kept = before.Selections.Where(s => replaced is not null && !replaced.Contains(s.Kind)).ToArray();
            GeoResourceSelection[] after = [.. kept, .. staged];
            // Only content counts as a change: the same file fetched again changes nothing.
            static string Contents(IEnumerable<GeoResourceSelection> list) =>
                string.Join(';', list.OrderBy(s => s.Kind).Select(s => $"{s.Kind}/{s.Format}/{s.Sha256}"));
            var snapshot = new GeoResourceSnapshot(Guid.NewGuid().ToString("N"), after, false, []);
            var metadata = JsonSerializer.SerializeToUtf8Bytes(new Metadata(snapshot.Revision, after));
            return new GeoResourceChange(this, before, snapshot, metadata, staged,
                before.MetadataInvalid || Contents(before.Selections) != Contents(after));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Makes a staged change the current state, provided the store is still at the revision the
    /// change was prepared from. <paramref name="check"/> runs just before anything is written.
    /// </summary>
    internal async Task<GeoResourceSnapshot> CommitAsync(GeoResourceChange change, Action check, CancellationToken ct)
    {
        if (!ReferenceEquals(change.Store, this) || change.Finished || change.Released)
            throw new InvalidOperationException("The geo change is no longer open.");
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = ReadCurrent();
            if (current.Revision != change.ExpectedRevision)
                throw new InvalidOperationException("The local geo resources changed meanwhile.");
            check();
            foreach (var selection in change.ImportedSelections)
                File.Move(StagedPath(selection.Id), AssetPath(selection.Id), true);
            var temporary = MetadataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, change.Metadata, ct).ConfigureAwait(false);
            File.Move(temporary, MetadataPath, true);
            change.Finished = true;
            DeleteUnused(change.After);
            return change.After;
        }
        finally { gate.Release(); }
    }

    /// <summary>Discards what an uncommitted change staged; a committed change keeps its files.</summary>
    internal ValueTask ReleaseChangeAsync(GeoResourceChange change)
    {
        if (change.Released) return ValueTask.CompletedTask;
        change.Released = true;
        if (!change.Finished)
            foreach (var selection in change.ImportedSelections)
            {
                try { File.Delete(StagedPath(selection.Id)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Opens the files of the current state (or of a staged change) and holds them for a core run,
    /// checked against <paramref name="revision"/> when one is given.
    /// </summary>
    internal async Task<GeoResourceLease> AcquireAsync(string? revision, bool requireDatabase, GeoResourceChange? proposed,
        CancellationToken ct, bool requireDefaults = false, GeoResourceSources? defaultSources = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        var files = new List<HeldFile>();
        try
        {
            var snapshot = proposed?.After ?? ReadCurrent();
            if (proposed is null && revision is not null && snapshot.Revision != revision)
                throw new InvalidOperationException("The local geo resources changed meanwhile.");
            var staged = proposed is { Finished: false } ? proposed.ImportedSelections.Select(s => s.Id).ToHashSet() : [];
            foreach (var selection in snapshot.Selections)
                files.Add(HeldFile.Open(staged.Contains(selection.Id) ? StagedPath(selection.Id) : AssetPath(selection.Id)));
            var warnings = new List<string>(snapshot.Warnings);
            if (requireDatabase && !snapshot.Selections.Any(s => s.Kind == GeoResourceKind.GeoIp && s.Format == GeoResourceFormatKind.Dat))
                warnings.Add("The configuration uses the bundled geo database.");
            if (requireDefaults && defaultSources is not null && snapshot.Selections.Any(s =>
                    s.Origin == GeoResourceOrigin.DefaultRemote && !defaultSources.Matches(s)))
                warnings.Add("A downloaded geo file no longer matches its configured source.");
            foreach (var selection in snapshot.Selections)
                leases[selection.Id] = leases.GetValueOrDefault(selection.Id) + 1;
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(';',
                snapshot.Selections.OrderBy(s => s.Kind).Select(s => $"{s.Kind}/{s.Format}/{s.Sha256}")))));
            return new GeoResourceLease(this, files, snapshot.Selections, warnings, fingerprint);
        }
        catch
        {
            foreach (var file in files) file.Dispose();
            throw;
        }
        finally { gate.Release(); }
    }

    internal void ReleaseLease(Guid[] assets)
    {
        gate.Wait();
        try
        {
            foreach (var id in assets)
                if (leases.TryGetValue(id, out int count) && --count > 0) leases[id] = count;
                else leases.Remove(id);
            DeleteUnused(ReadCurrent());
        }
        finally { gate.Release(); }
    }

    private void DeleteUnused(GeoResourceSnapshot current)
    {
        if (current.MetadataInvalid || !Directory.Exists(root)) return;
        var used = current.Selections.Select(s => s.Id).Concat(leases.Keys).ToHashSet();
        foreach (var file in Directory.EnumerateFiles(root, "*.bin"))
        {
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id) && used.Contains(id)) continue;
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose() => gate.Dispose();

    /// <summary>
    /// A geo file opened for reading that nobody may change or delete while it is held.
    /// </summary>
    internal sealed class HeldFile : IDisposable
    {
        private readonly FileStream stream;
        private readonly long length;
        private readonly DateTime written;
        private bool disposed;

        private HeldFile(FileStream stream)
        {
            this.stream = stream;
            length = stream.Length;
            written = File.GetLastWriteTimeUtc(stream.SafeFileHandle);
        }

        internal Stream Stream => stream;

        internal static HeldFile Open(string path) =>
            new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));

        /// <summary>Throws when the held file is closed or no longer has the length and time it was opened with.</summary>
        internal void VerifyIdentity()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (stream.Length != length || File.GetLastWriteTimeUtc(stream.SafeFileHandle) != written)
                throw new InvalidDataException("A held geo file changed.");
        }

        public void Dispose()
        {
            disposed = true;
            stream.Dispose();
        }
    }
}
