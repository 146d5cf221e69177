using System.Security.Cryptography;
using System.Text.Json;

namespace Dordator.Client.Storage;

/// <summary>
/// Keeps stored user data readable: when a group's files cannot be read (for example DPAPI data
/// of another profile), the group moves on to a fresh numbered folder and the unreadable files
/// stay where they were. The group's current folder is recorded beside it.
/// </summary>
internal static partial class UserDataRepair
{
    private const string RepairFolder = ".repair";

    private static string Marker(string directory, string name) =>
        Path.Combine(directory, RepairFolder, (name.Length == 0 ? "_" : name) + ".active");

    private static string Generation(string directory, string name, int number) => number == 0
        ? directory
        : Path.Combine(directory, RepairFolder, name.Length == 0 ? "_" : name, number.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static int Current(string directory, string name)
    {
        try
        {
            return int.TryParse(File.ReadAllText(Marker(directory, name)).Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number) && number > 0 ? number : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>The folder the group reads and writes now.</summary>
    internal static string Active(string directory, string name) => Generation(directory, name, Current(directory, name));

    /// <summary>
    /// Moves the group past a folder whose data could not be read. A folder that is no longer the
    /// active one changes nothing, so two readers that fail together advance once.
    /// </summary>
    internal static void Advance(string directory, string name, string failedDirectory)
    {
        int current = Current(directory, name);
        if (!string.Equals(Path.GetFullPath(Generation(directory, name, current)), Path.GetFullPath(failedDirectory),
                StringComparison.OrdinalIgnoreCase)) return;
        int next = current + 1;
        Directory.CreateDirectory(Generation(directory, name, next));
        var marker = Marker(directory, name);
        var temporary = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, next.ToString(System.Globalization.CultureInfo.InvariantCulture));
        File.Move(temporary, marker, true);
    }

    /// <summary>True for the errors Windows reports when another process holds the file.</summary>
    internal static bool IsSharingViolation(Exception error) =>
        error is IOException && (error.HResult & 0xFFFF) is 32 or 33;

    /// <summary>True when the file exists but cannot be opened for writing now.</summary>
    internal static bool IsWriteBlocked(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    private static bool Unreadable(Exception error) =>
        error is InvalidDataException or CryptographicException or JsonException or FormatException;

    /// <summary>
    /// Reads the group through its active folder. Data that cannot be read moves the group on,
    /// reports the error and reads as missing.
    /// </summary>
    internal static async Task<T?> ReadAsync<T>(string directory, string name, Func<string, Task<T?>> read,
        CancellationToken ct, Action<Exception>? repaired = null)
    {
        ct.ThrowIfCancellationRequested();
        var active = Active(directory, name);
        try { return await read(active).ConfigureAwait(false); }
        catch (Exception error) when (Unreadable(error))
        {
            Advance(directory, name, active);
            repaired?.Invoke(error);
            return default;
        }
    }

    /// <summary>
    /// Returns the newest saved value: the active folder first, then the folders it replaced. A
    /// folder that holds nothing or cannot be read is passed over.
    /// </summary>
    internal static async Task<T?> ReadLatestSavedAsync<T>(string directory, string name, Func<string, Task<T?>> read)
        where T : class
    {
        for (int number = Current(directory, name); number >= 0; number--)
        {
            try
            {
                if (await read(Generation(directory, name, number)).ConfigureAwait(false) is { } value) return value;
            }
            catch (Exception error) when (Unreadable(error))
            {
                if (number == Current(directory, name)) Advance(directory, name, Generation(directory, name, number));
            }
        }
        return null;
    }

    /// <summary>
    /// Writes the group through its active folder. A folder found locked at start is left behind
    /// when <paramref name="advanceWhenBlocked"/> is set; a sharing violation is retried briefly
    /// when <paramref name="retrySharing"/> is set.
    /// </summary>
    internal static async Task WriteAsync(string directory, string name, Func<string, Task> write,
        CancellationToken ct, bool retrySharing = false, bool advanceWhenBlocked = false)
    {
        if (advanceWhenBlocked) Advance(directory, name, Active(directory, name));
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var active = Active(directory, name);
            Directory.CreateDirectory(active);
            try
            {
                await write(active).ConfigureAwait(false);
                return;
            }
            catch (Exception error) when (retrySharing && attempt < 4 && IsSharingViolation(error))
            {
                await Task.Delay(50 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }
    }
}
