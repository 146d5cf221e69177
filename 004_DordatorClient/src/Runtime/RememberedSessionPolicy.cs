/*
 * Persists a per-scope remember-session flag as a small protected file and reads it back. The file
 * name comes from a hash of the scope, and its folder is resolved through UserDataRepair on each
 * access. Saves write a temporary file that then replaces the real one. Reads accept only a
 * version byte 1 followed by 0 or 1.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dordator.Client.Storage;

namespace Dordator.Client.Runtime;

/// <summary>Stores the remembered-session choice for a scope, protected with DPAPI.</summary>
internal sealed class RememberedSessionPolicy
{
    private string directory;
    private readonly string name;
    public RememberedSessionPolicy(string directory, string scope)
    {
        this.directory = directory;
        Scope = scope;
        // Hashing gives a fixed 65-character name (a dot plus 64 hex digits) whatever characters
        // the scope contains.
        name = "." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
    }
    /// <summary>The backend scope (gateway binding) this policy keeps the remembered session for.</summary>
    internal string Scope { get; }
    private string ActiveDirectory => UserDataRepair.Active(directory, name);
    internal string PathName => Path.Combine(ActiveDirectory, name + ".u");
    internal void PreserveUnreadable(string failedPath)
    { UserDataRepair.Advance(directory, name, Path.GetDirectoryName(failedPath)!); }
    internal async Task<bool?> ReadAsync(CancellationToken ct)
    {
        FileStream? source = OpenPreference(); byte[]? encrypted = null; Exception? failure = null;
        try
        {
            // A missing file means "not remembered" only when the active folder is the base
            // directory; otherwise null reports that the answer is unknown.
            if (source is null) return ActiveDirectory == directory ? false : null;
            if (source.Length > 4096) throw new InvalidDataException();
            // One spare byte lets a file that grew after the length check fill 4097 bytes and be
            // rejected by the count check rather than silently truncated.
            encrypted = new byte[4097]; int count = 0;
            while (count < encrypted.Length)
            { int read = await source.ReadAsync(encrypted.AsMemory(count), ct).ConfigureAwait(false); if (read == 0) break; count += read; }
            if (count > 4096) throw new InvalidDataException();
            byte[] protectedValue = encrypted.AsSpan(0, count).ToArray();
            byte[] value = Dpapi.Transform(protectedValue, false);
            try
            {
                // Example: a decoded [1, 1] yields true and [1, 0] yields false, while [2, 1], [1,
                // 2] or any other length is rejected.
                if (value.Length != 2 || value[0] != 1 || value[1] > 1) throw new InvalidDataException();
                return value[1] == 1;
            }
            finally { CryptographicOperations.ZeroMemory(value); CryptographicOperations.ZeroMemory(encrypted); }
        }
        catch (Exception error) { failure = error; }
        finally { if (source is not null) await source.DisposeAsync().ConfigureAwait(false); }
        // The failure is rethrown only after the stream has been disposed, keeping its original
        // stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        throw new InvalidOperationException();
    }
    private FileStream? OpenPreference() { try { return new FileStream(PathName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; } }

    internal async Task SaveAsync(bool remember, CancellationToken ct)
    {
        Directory.CreateDirectory(ActiveDirectory);
        string temp = PathName + ".tmp"; try
        {
            byte[] data = Dpapi.Transform([1, remember ? (byte)1 : (byte)0], true);
            await File.WriteAllBytesAsync(temp, data, ct).ConfigureAwait(false);
            // Checking cancellation before the move leaves any existing file untouched when a save
            // is cancelled after writing.
            ct.ThrowIfCancellationRequested(); File.Move(temp, PathName, true);
        }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
