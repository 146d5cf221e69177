/*
 * Keeps each credential in its own file named from a kind, CryptoPolicy.GroupInfix, the lowercase
 * hex SHA-256 of the UTF-8 scope and CryptoPolicy.Suffix. Every public method holds this
 * instance's single-slot semaphore, so its loads, saves and deletes run one at a time. Reads map a
 * missing file or directory to null, refuse files over 1 MiB, pass the bytes through
 * Dpapi.Transform with false and parse JSON. Writes serialize to JSON, transform with true, write
 * a temp file and move it over the target. Plaintext buffers are zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Backend;

namespace Dordator.Client.Storage;

/// <summary>按账户哈希分组的独立 DPAPI 凭据文件。</summary>
public sealed class DpapiCredentialStore(string directory) : ICredentialStore
{
    /// <summary>
    /// Resolved once at construction, so a later change of the process's current directory does not
    /// move where files go.
    /// </summary>
    private readonly string directory = Path.GetFullPath(directory);
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Hashing gives every scope, even one with characters not allowed in file names, a fixed
    /// 64-character hex name, and equal scopes always reach the same file.
    /// </summary>
    private string FilePath(string kind, string scope) =>
        Path.Combine(directory,
            kind + CryptoPolicy.GroupInfix +
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope))) + CryptoPolicy.Suffix);

    public async Task<DeviceIdentity?> LoadDeviceAsync(string scope, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { return await ReadAsync<DeviceIdentity>(FilePath(CryptoPolicy.KindDevice, scope), ct); } finally { gate.Release(); }
    }

    public async Task<PanelSession?> LoadSessionAsync(string scope, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { return await ReadAsync<PanelSession>(FilePath(CryptoPolicy.KindSession, scope), ct); } finally { gate.Release(); }
    }

    public async Task SaveSessionAsync(string scope, PanelSession session, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { await WriteAsync(FilePath(CryptoPolicy.KindSession, scope), session, ct); } finally { gate.Release(); }
    }

    public async Task DeleteSessionAsync(string scope, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        // File.Delete does not throw when the file is absent, so deleting a session that was never
        // saved is not an error.
        try { File.Delete(FilePath(CryptoPolicy.KindSession, scope)); } finally { gate.Release(); }
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken ct) where T : class
    {
        byte[] buffer;
        try
        {
            ct.ThrowIfCancellationRequested();
            // FileShare.Delete lets a concurrent writer's move replace the file while this read
            // holds it open.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous);
            // The cap is checked before allocating, which also keeps the cast to int below in
            // range.
            if (stream.Length > 1024 * 1024) throw new InvalidDataException("凭据文件过大");
            buffer = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(buffer, ct);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // Only not-found cases become null; this call sits outside the try, so its exceptions
        // reach the caller.
        var plain = Dpapi.Transform(buffer, false);
        try
        {
            // A file whose JSON is the literal null deserializes to null and is reported as
            // invalid data, not as missing.
            return JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException("凭据文件为空");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static async Task WriteAsync<T>(string path, T value, CancellationToken ct, bool overwrite = true)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] protectedBytes;
        try { protectedBytes = Dpapi.Transform(plain, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh GUID per write keeps concurrent writers from sharing one temp file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".dpapi";
        try
        {
            await File.WriteAllBytesAsync(temp, protectedBytes, ct);
            // Checked after the write and before the move, so a cancellation here leaves the
            // target file untouched.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, overwrite);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
