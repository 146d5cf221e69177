/*
 * Keeps a bounded, ordered list of diagnostic events and mirrors it to a protected file in the
 * given directory. The constructor starts a background load that merges stored events ahead of any
 * recorded meanwhile. Record appends an event and starts at most one background writer, which
 * loops until the persisted revision matches the latest one. The io semaphore serializes file
 * writes between that writer and ClearAsync, while the sync lock guards the list, flags and
 * counters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dordator.Client.Storage;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

internal sealed class DiagnosticsJournal
{
    /// <summary>
    /// Caps the list at 128 events, and both the JSON and the protected bytes at 131072 bytes.
    /// </summary>
    internal const int MaximumEvents = 128, MaximumBytes = 131_072;
    /// <summary>
    /// Unknown JSON properties reject the document, and enums must be written as names, since
    /// integer values are disallowed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12,
        Converters = { new JsonStringEnumConverter(null, false) }
    };
    private readonly string path;
    private readonly object sync = new();
    private readonly SemaphoreSlim io = new(1, 1);
    private readonly Task initialization;
    /// <summary>
    /// Revision orders entries; loaded events get negative revisions so they sort before anything
    /// recorded during the load.
    /// </summary>
    private readonly List<(long Revision, DiagnosticEvent Event)> events = [];
    /// <summary>
    /// Non-null while a persist loop runs; every start uses ??= so only one loop exists at a time.
    /// </summary>
    private Task? writer;
    /// <summary>
    /// available turns false after a failed write and stops persistence until ClearAsync succeeds.
    /// </summary>
    private bool available = true, previousIncomplete;
    private long revision, persistedRevision;
    internal DiagnosticsJournal(string directory)
    {
        path = Path.Combine(directory, "diagnostics.dat");
        initialization = Task.Run(LoadAsync);
    }
    internal DiagnosticSnapshot Snapshot
    {
        get
        {
            lock (sync) return new(available, previousIncomplete,
                Array.AsReadOnly(events.Select(x => x.Event).ToArray()));
        }
    }
    internal void Record(DiagnosticEvent entry)
    {
        if (!Valid(entry)) return;
        lock (sync)
        {
            events.Add((++revision, entry));
            Trim();
            writer ??= Task.Run(PersistAsync);
        }
    }
    internal async Task FlushAsync()
    {
        await initialization;
        // Loops because a new writer can start after the awaited one finishes; it returns only
        // once none is pending.
        for (; ; )
        {
            Task? pending;
            lock (sync) pending = writer;
            if (pending == null) return;
            await pending;
        }
    }
    private async Task LoadAsync()
    {
        List<(long Version, DiagnosticEvent Event)> staged;
        Document? stored = null;
        try
        {
            if (File.Exists(path))
            {
                FileStream file = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 4096, FileOptions.Asynchronous);
                await using (file)
                {
                    if (file.Length <= MaximumBytes)
                    {
                        // The buffer is one byte over the limit, so a file that grew after the
                        // length check reads past MaximumBytes and is rejected below.
                        byte[] encrypted = new byte[MaximumBytes + 1];
                        int total = 0;
                        while (total < encrypted.Length)
                        {
                            int count = file.Read(encrypted, total, encrypted.Length - total);
                            if (count == 0) break;
                            total += count;
                        }
                        if (total > 0 && total <= MaximumBytes)
                        {
                            byte[] payload = new byte[total];
                            Buffer.BlockCopy(encrypted, 0, payload, 0, total);
                            byte[] raw = Dpapi.Transform(payload, false);
                            try
                            {
                                stored = JsonSerializer.Deserialize<Document>(raw, Json);
                                // RequireFields demands exactly these two properties, which rules
                                // out duplicated or missing keys that deserialization alone would
                                // tolerate.
                                using (JsonDocument document = JsonDocument.Parse(raw))
                                    RequireFields(document.RootElement,
                                        nameof(Document.SchemaVersion), nameof(Document.Events));
                                if (stored?.SchemaVersion != 1 || stored.Events == null
                                    || stored.Events.Length > MaximumEvents
                                    || stored.Events.Any(x => !Valid(x)))
                                    stored = null;
                            }
                            finally { CryptographicOperations.ZeroMemory(raw); }
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { stored = null; }
        // Any read, decrypt or validation failure leaves stored null, so the journal starts empty.
        // For example, three stored events get versions -3, -2 and -1, which sort before records
        // 1, 2 and onward; TakeLast then drops the oldest beyond 128.
        staged = stored?.Events.Select((value, index) => ((long)index - stored.Events.Length,
            value)).ToList() ?? [];
        lock (sync)
        {
            staged.AddRange(events);
            events.Clear();
            events.AddRange(staged.OrderBy(x => x.Version).TakeLast(MaximumEvents));
            available = true; previousIncomplete = Brand.Startup == StartupCode.Active;
            // Records made during the load already have a writer waiting on initialization, and
            // ??= avoids starting a second one.
            if (revision != 0) writer ??= Task.Run(PersistAsync);
        }
    }
    private async Task PersistAsync()
    {
        await initialization;
        for (; ; )
        {
            await io.WaitAsync();
            try
            {
                DiagnosticEvent[] snapshot;
                long version;
                lock (sync)
                {
                    // Clearing writer inside the same lock as the check means a concurrent Record
                    // either sees the old writer before it exits or starts a new one.
                    if (!available || revision == persistedRevision)
                    {
                        writer = null;
                        return;
                    }
                    version = revision;
                    // The array is copied under the lock so the slow write runs outside it.
                    snapshot = [.. events.Select(x => x.Event)];
                }
                try { await WriteAsync(snapshot, default); }
                catch (Exception) { lock (sync) { available = false; writer = null; } return; }
                // Storing the captured version rather than revision makes the loop run again if
                // records arrived during the write.
                lock (sync) persistedRevision = version;
            }
            finally { io.Release(); }
        }
    }
    /// <summary>
    /// Holds io so no persist write interleaves. Only events up to the captured revision are
    /// removed; later ones survive and get a fresh writer. If the write throws, nothing is removed.
    /// </summary>
    internal async Task ClearAsync(CancellationToken ct)
    {
        await initialization.WaitAsync(ct);
        await io.WaitAsync(ct);
        try
        {
            long version;
            lock (sync) version = revision;
            await WriteAsync([], ct);
            lock (sync)
            {
                events.RemoveAll(x => x.Revision <= version);
                available = true; previousIncomplete = false;
                persistedRevision = version;
                if (revision != version) writer ??= Task.Run(PersistAsync);
            }
        }
        finally { io.Release(); }
    }
    private async Task WriteAsync(DiagnosticEvent[] entries, CancellationToken ct)
    {
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(new Document(1, entries), Json);
        byte[]? encrypted = null;
        try
        {
            // Both checks keep every written file within the limit that LoadAsync accepts.
            if (raw.Length > MaximumBytes) throw new InvalidDataException();
            encrypted = Dpapi.Transform(raw, true);
            if (encrypted.Length > MaximumBytes) throw new InvalidDataException();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await AtomicWriteAsync(path, encrypted, ct);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            if (encrypted != null) CryptographicOperations.ZeroMemory(encrypted);
        }
    }
    /// <summary>
    /// Writes to a uniquely named file in the target's directory, then moves it over the target. A
    /// cancellation before the move leaves the target untouched. The finally deletes the temporary
    /// file, which after a successful move no longer exists.
    /// </summary>
    internal static async Task AtomicWriteAsync(string destination, ReadOnlyMemory<byte> bytes,
        CancellationToken ct)
    {
        string target = Path.GetFullPath(destination);
        string temporary = Path.Combine(Path.GetDirectoryName(target)!,
            "diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    private void Trim()
    {
        // Events are appended in revision order, so removing from the front drops the oldest.
        if (events.Count > MaximumEvents) events.RemoveRange(0, events.Count - MaximumEvents);
    }
    private static void RequireFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        string[] fields = value.EnumerateObject().Select(x => x.Name).ToArray();
        // For example, an object carrying an extra third property fails the count check, and a
        // repeated key fails the Distinct count.
        if (fields.Length != names.Length || fields.Distinct(StringComparer.Ordinal).Count()
            != names.Length || names.Any(x => !fields.Contains(x, StringComparer.Ordinal)))
            throw new InvalidDataException();
    }
    /// <summary>
    /// The timestamp must carry a zero offset, and every enum must hold a defined member.
    /// </summary>
    private static bool Valid(DiagnosticEvent? value) => value is not null
        && value.Utc.Offset == TimeSpan.Zero
        && Enum.IsDefined(value.Kind)
        && Enum.IsDefined(value.Category)
        && Enum.IsDefined(value.Failure);
    private sealed record Document(int SchemaVersion, DiagnosticEvent[] Events);
}
