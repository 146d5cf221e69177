using System.Text.Json;

namespace Dordator.Client.Runtime;

/// <summary>
/// Keeps the script notification history as one JSON file in the client's data folder. A file
/// that cannot be read is kept as it is and blocks every save until the history is cleared.
/// </summary>
internal sealed class ScriptNotificationHistoryStore
{
    /// <summary>The center keeps at most 100 records, far below this bound.</summary>
    internal const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string directory;
    private readonly string path;
    private volatile bool writeBlocked;

    internal ScriptNotificationHistoryStore(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, "script-notifications.json");
    }

    /// <summary>True after a read failed; the kept file is then not overwritten.</summary>
    internal bool IsWriteBlocked => writeBlocked;

    /// <summary>Newest first, as saved. A missing file is an empty history.</summary>
    internal async Task<IReadOnlyList<ScriptNotificationRecord>> LoadAsync(CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            if (stream.Length > MaximumBytes) throw new InvalidDataException("The notification history is too large.");
            var records = await JsonSerializer.DeserializeAsync<List<ScriptNotificationRecord?>>(stream, Json, ct).ConfigureAwait(false);
            if (records is null || records.Any(record => record?.Event is null))
                throw new InvalidDataException("The notification history is malformed.");
            return records!;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            writeBlocked = true;
            throw;
        }
    }

    /// <summary>Replaces the file whole, so a failed save leaves the previous history.</summary>
    internal async Task SaveAsync(IReadOnlyList<ScriptNotificationRecord> records, CancellationToken ct)
    {
        if (writeBlocked) throw new InvalidOperationException("The notification history could not be read and is kept.");
        Directory.CreateDirectory(directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await JsonSerializer.SerializeAsync(output, records, Json, ct).ConfigureAwait(false);
                output.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>Deletes the history file, unreadable or not, and allows saving again.</summary>
    internal Task ClearAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (File.Exists(path)) File.Delete(path);
        writeBlocked = false;
        return Task.CompletedTask;
    }
}
