/*
 * Two handles the store gives out: GeoResourceChange holds a pending change between two snapshots
 * and hands itself back to the store when disposed, while GeoResourceLease keeps opened files in
 * use until disposal closes them and releases their asset ids.
 */
using Dordator.Shared;

namespace Dordator.Client.Runtime;

sealed class GeoResourceChange : IAsyncDisposable
{
    internal GeoResourceChange(GeoResourceStore store, GeoResourceSnapshot before, GeoResourceSnapshot after, byte[] metadata,
        IReadOnlyList<GeoResourceSelection> imported, bool resourcesChanged, IReadOnlyList<GeoResourceSelection>? verified = null)
    {
        Store = store;
        Before = before;
        After = after;
        Metadata = metadata;
        // Copies the list, so later edits to the caller's list do not reach this change.
        ImportedSelections = Array.AsReadOnly(imported.ToArray());
        ResourcesChanged = resourcesChanged;
        // Without a verified list, the imported selections are used as the verified ones.
        VerifiedSelections = Array.AsReadOnly((verified ?? imported).ToArray());
    }

    internal GeoResourceStore Store { get; }
    internal byte[] Metadata { get; }
    internal bool Finished { get; set; }
    internal bool Released { get; set; }
    internal string ExpectedRevision => Before.Revision;
    internal GeoResourceSnapshot Before { get; }
    internal GeoResourceSnapshot After { get; }
    internal IReadOnlyList<GeoResourceSelection> ImportedSelections { get; }
    internal IReadOnlyList<GeoResourceSelection> VerifiedSelections { get; }
    /// <summary>
    /// Null unless exactly one selection was imported, so zero or two give null.
    /// </summary>
    internal GeoResourceSelection? ImportedSelection => ImportedSelections.Count == 1 ? ImportedSelections[0] : null;
    internal bool ResourcesChanged { get; }
    public ValueTask DisposeAsync() => Store.ReleaseChangeAsync(this);
}

sealed class GeoResourceLease : IDisposable, IAsyncDisposable
{
    GeoResourceStore? store;
    readonly IReadOnlyList<GeoResourceStore.HeldFile> files;
    readonly Guid[] assets;

    /// <summary>
    /// Files and selections pair by index: file i backs selection i, so files needs at least as
    /// many entries as selections.
    /// </summary>
    internal GeoResourceLease(GeoResourceStore? store, IReadOnlyList<GeoResourceStore.HeldFile> files, IReadOnlyList<GeoResourceSelection> selections,
        IReadOnlyList<string> warnings, string fingerprint)
    {
        this.store = store;
        this.files = files;
        Selections = selections;
        Warnings = warnings;
        Fingerprint = fingerprint;
        assets = selections.Select(s => s.Id).ToArray();
        CustomResources = Array.AsReadOnly(selections.Select((s, i) =>
            new GeoResourceInput(new GeoResourceDescriptor(s.Kind, s.Format, s.Size, s.Sha256), files[i].Stream)).ToArray());
    }

    internal IReadOnlyList<GeoResourceInput> CustomResources { get; }
    internal IReadOnlyList<GeoResourceSelection> Selections { get; }
    internal IReadOnlyList<string> Warnings { get; }
    internal string Fingerprint { get; }
    internal void VerifyIdentity()
    {
        // Fails after disposal, because Dispose clears store.
        ObjectDisposedException.ThrowIf(store is null, this);
        foreach (var f in files) f.VerifyIdentity();
    }
    public void Dispose()
    {
        // Swapping store to null lets only the first Dispose close files and release assets; later
        // or concurrent calls return early.
        var value = Interlocked.Exchange(ref store, null);
        if (value is null) return;
        foreach (var f in files) f.Dispose();
        value.ReleaseLease(assets);
    }
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
