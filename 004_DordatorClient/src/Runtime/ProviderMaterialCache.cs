using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Shared;
using Microsoft.Win32.SafeHandles;

namespace Dordator.Client.Runtime;

/// <summary>
/// Provider material (the downloaded body of an http proxy or rule provider) kept per account and
/// profile under the client's data folder, so that a provider whose download fails can start from
/// the last copy that materialized. Each file is DPAPI-protected and carries the time its body was
/// fetched. Downloads enter a <see cref="Batch"/> and reach the disk only when
/// <see cref="CommitAsync"/> publishes them.
/// </summary>
internal sealed class ProviderMaterialCache
{
    /// <summary>The largest provider body the preparation accepts.</summary>
    internal const int MaximumMaterialBytes = 16 * 1024 * 1024;
    private const string Extension = ".bin";
    private static readonly Lazy<ProviderMaterialCache> shared =
        new(() => new ProviderMaterialCache(InstallationLayout.LegacyUserDataDirectory, null, null));
    private readonly string root;
    private readonly TimeProvider clock;
    private readonly Func<byte[], bool, byte[]> protect;

    internal ProviderMaterialCache(string directory, TimeProvider? clock, Func<byte[], bool, byte[]>? protect)
    {
        root = Path.Combine(Path.GetFullPath(directory), "provider-cache");
        this.clock = clock ?? TimeProvider.System;
        this.protect = protect ?? Dordator.Client.Storage.Dpapi.Transform;
    }

    /// <summary>The cache of the signed-in user's desktop data folder.</summary>
    internal static ProviderMaterialCache Default => shared.Value;

    /// <summary>Starts a batch whose committed material belongs to one account and profile.</summary>
    internal Task<Batch> BeginAsync(string account, string profileId, bool fallback, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new Batch(this, profileId, fallback, account));
    }

    /// <summary>
    /// Writes the material the batch downloaded beside its final files, then lets
    /// <paramref name="publish"/> run the renames, so the caller decides whether the batch is still
    /// current at that moment. A failure to write is returned as a notice; the cache is a hint.
    /// </summary>
    internal async Task<string?> CommitAsync(Batch batch, Action<Action> publish, CancellationToken ct)
    {
        if (batch.Folder is not { } folder) return null;
        var pending = batch.Pending();
        if (pending.Count == 0) return null;
        var staged = new List<(string Temporary, string Final)>();
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var (key, bytes, fetchedAt) in pending)
            {
                var payload = new byte[8 + bytes.Length];
                try
                {
                    BinaryPrimitives.WriteInt64LittleEndian(payload, fetchedAt.ToUnixTimeMilliseconds());
                    bytes.CopyTo(payload, 8);
                    var temporary = Path.Combine(folder, key + "." + Guid.NewGuid().ToString("N") + ".tmp");
                    staged.Add((temporary, Path.Combine(folder, key + Extension)));
                    await File.WriteAllBytesAsync(temporary, protect(payload, true), ct).ConfigureAwait(false);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(payload);
                }
            }
            publish(() =>
            {
                foreach (var (temporary, final) in staged) File.Move(temporary, final, true);
            });
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "The provider cache could not be saved: " + error.Message;
        }
        finally
        {
            foreach (var (_, bytes, _) in pending) CryptographicOperations.ZeroMemory(bytes);
            foreach (var (temporary, _) in staged)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>One provider of one profile: its section, name and the address it downloads from.</summary>
    private static string Key(string section, string name, JsonObject provider) =>
        Hash(section + "\n" + name + "\n" + provider["url"]?.ToString());

    /// <summary>
    /// The material one preparation read, downloaded and consumed. A batch without an account
    /// (built directly) keeps everything in memory and is never committed.
    /// </summary>
    internal sealed class Batch : IDisposable
    {
        private readonly object gate = new();
        private readonly ProviderMaterialCache cache;
        private readonly bool fallback;
        private readonly Dictionary<string, (byte[] Bytes, DateTimeOffset FetchedAt)> added = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTimeOffset> consumed = new(StringComparer.Ordinal);
        private readonly List<string> warnings = [];
        private bool disposed;

        /// <param name="fallback">Whether stored material may be handed out by Read and ReadFresh.</param>
        internal Batch(ProviderMaterialCache cache, string profileId, bool fallback = false)
            : this(cache, profileId, fallback, null)
        {
        }

        internal Batch(ProviderMaterialCache cache, string profileId, bool fallback, string? account)
        {
            this.cache = cache;
            this.fallback = fallback;
            Folder = account is null ? null : Path.Combine(cache.root, Hash(account), Hash(profileId));
        }

        internal string? Folder { get; }

        /// <summary>Notices about stale material that this batch put in use.</summary>
        internal IReadOnlyList<string> Warnings
        {
            get { lock (gate) return warnings.ToArray(); }
        }

        /// <summary>A copy of the stored material, whatever its age, or null.</summary>
        internal byte[]? Read(string section, string name, JsonObject provider, out DateTimeOffset fetchedAt) =>
            Find(section, name, provider, false, out fetchedAt);

        /// <summary>A copy of stored material younger than the provider's update interval, or null.</summary>
        internal byte[]? ReadFresh(string section, string name, JsonObject provider, out DateTimeOffset fetchedAt) =>
            Find(section, name, provider, true, out fetchedAt);

        /// <summary>Keeps a copy of freshly downloaded material that materialized.</summary>
        internal void Add(string section, string name, JsonObject provider, byte[] bytes)
        {
            var key = Key(section, name, provider);
            lock (gate)
            {
                if (disposed) return;
                if (added.Remove(key, out var previous)) CryptographicOperations.ZeroMemory(previous.Bytes);
                added[key] = ((byte[])bytes.Clone(), cache.clock.GetUtcNow());
            }
        }

        /// <summary>Records when the material now in use for the provider was fetched.</summary>
        internal void Consumed(string section, string name, JsonObject provider, DateTimeOffset at)
        {
            var key = Key(section, name, provider);
            lock (gate) consumed[key] = at;
        }

        /// <summary>
        /// When the provider's material in use was fetched: as consumed or added in this batch, else as
        /// stored; null when nothing is known.
        /// </summary>
        internal DateTimeOffset? ConsumedAt(string section, string name, JsonObject provider)
        {
            var key = Key(section, name, provider);
            lock (gate)
            {
                if (consumed.TryGetValue(key, out var at)) return at;
                if (added.TryGetValue(key, out var entry)) return entry.FetchedAt;
            }
            var stored = Load(key, out var fetchedAt);
            if (stored is null) return null;
            CryptographicOperations.ZeroMemory(stored);
            return fetchedAt;
        }

        /// <summary>Notes cached material put in use; a copy past its interval is reported.</summary>
        internal void Used(DateTimeOffset fetchedAt, bool fresh)
        {
            if (fresh) return;
            lock (gate)
                warnings.Add("A provider download failed; its cached copy from "
                    + fetchedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    + " UTC is in use.");
        }

        internal List<(string Key, byte[] Bytes, DateTimeOffset FetchedAt)> Pending()
        {
            lock (gate)
                return [.. added.Select(pair => (pair.Key, (byte[])pair.Value.Bytes.Clone(), pair.Value.FetchedAt))];
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                foreach (var entry in added.Values) CryptographicOperations.ZeroMemory(entry.Bytes);
                added.Clear();
            }
        }

        private byte[]? Find(string section, string name, JsonObject provider, bool fresh, out DateTimeOffset fetchedAt)
        {
            fetchedAt = default;
            if (!fallback) return null;
            var key = Key(section, name, provider);
            byte[]? bytes;
            lock (gate)
            {
                if (disposed) return null;
                if (added.TryGetValue(key, out var entry))
                {
                    fetchedAt = entry.FetchedAt;
                    bytes = (byte[])entry.Bytes.Clone();
                }
                else bytes = null;
            }
            bytes ??= Load(key, out fetchedAt);
            if (bytes is null || !fresh) return bytes;
            // Fresh means younger than the provider's own update interval; without one nothing is.
            var interval = provider["interval"] is JsonValue value && value.TryGetValue(out int seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.Zero;
            if (cache.clock.GetUtcNow() - fetchedAt < interval) return bytes;
            CryptographicOperations.ZeroMemory(bytes);
            return null;
        }

        /// <summary>Reads a stored file; a missing or unreadable one counts as absent.</summary>
        private byte[]? Load(string key, out DateTimeOffset fetchedAt)
        {
            fetchedAt = default;
            if (Folder is null) return null;
            var path = Path.Combine(Folder, key + Extension);
            byte[] payload;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length > 2L * MaximumMaterialBytes) return null;
                payload = cache.protect(File.ReadAllBytes(path), false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
            {
                return null;
            }
            try
            {
                if (payload.Length < 8 || payload.Length - 8 > MaximumMaterialBytes) return null;
                fetchedAt = DateTimeOffset.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64LittleEndian(payload));
                return payload[8..];
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }

    /// <summary>
    /// Holds a folder open, so that it can be neither renamed, replaced nor redirected while its
    /// files are used. A folder that is a link is refused.
    /// </summary>
    internal sealed class DirectoryScope : IDisposable
    {
        private readonly SafeFileHandle handle;

        private DirectoryScope(SafeFileHandle handle) => this.handle = handle;

        internal static DirectoryScope Open(string directory, bool create)
        {
            if (create) Directory.CreateDirectory(directory);
            var handle = Native.Open(directory, Native.ListDirectory, Native.ShareRead | Native.ShareWrite,
                Native.OpenExisting, Native.BackupSemantics | Native.OpenReparsePoint);
            try
            {
                var attributes = Native.Attributes(handle);
                if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0)
                    throw new InvalidDataException("The provider folder is not a plain folder.");
                return new DirectoryScope(handle);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        public void Dispose() => handle.Dispose();
    }

    /// <summary>
    /// Opens an existing provider file for asynchronous reading, with write and delete access when
    /// asked. A link or a folder is refused.
    /// </summary>
    internal static SafeFileHandle OpenFile(string path, bool write, bool delete)
    {
        var access = Native.GenericRead | (write ? Native.GenericWrite : 0) | (delete ? Native.Delete : 0);
        var handle = Native.Open(path, access, Native.ShareRead, Native.OpenExisting,
            Native.OpenReparsePoint | Native.Overlapped);
        try
        {
            if ((Native.Attributes(handle) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
                throw new InvalidDataException("The provider file is not a plain file.");
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>Creates a new provider file for asynchronous writing; an existing entry is never reused.</summary>
    internal static SafeFileHandle CreateCandidate(string path) =>
        Native.Open(path, Native.GenericWrite | Native.Delete, 0, Native.CreateNew, Native.Overlapped);

    /// <summary>Deletes the file behind a handle opened with delete access, once the handle closes.</summary>
    internal static void DeleteCandidate(SafeFileHandle handle)
    {
        var disposition = new Native.FileDispositionInfo { DeleteFile = 1 };
        if (!Native.SetFileInformationByHandle(handle, Native.FileDispositionInfoClass, ref disposition,
                (uint)Marshal.SizeOf<Native.FileDispositionInfo>()))
            throw new IOException("The provider file could not be deleted.", new Win32Exception(Marshal.GetLastWin32Error()));
    }

    private static class Native
    {
        internal const uint GenericRead = 0x80000000;
        internal const uint GenericWrite = 0x40000000;
        internal const uint Delete = 0x00010000;
        internal const uint ListDirectory = 0x0001;
        internal const uint ShareRead = 0x1;
        internal const uint ShareWrite = 0x2;
        internal const uint CreateNew = 1;
        internal const uint OpenExisting = 3;
        internal const uint Overlapped = 0x40000000;
        internal const uint BackupSemantics = 0x02000000;
        internal const uint OpenReparsePoint = 0x00200000;
        internal const int FileDispositionInfoClass = 4;

        [StructLayout(LayoutKind.Sequential)]
        internal struct FileDispositionInfo
        {
            public byte DeleteFile;
        }

        // FILETIME members are pairs of DWORDs, so the structure is 4-byte aligned.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public long CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind,
            ref FileDispositionInfo information, uint size);

        internal static SafeFileHandle Open(string path, uint access, uint share, uint disposition, uint flags)
        {
            var handle = CreateFileW(path, access, share, IntPtr.Zero, disposition, flags, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException("The provider file could not be opened.", new Win32Exception(error));
        }

        internal static FileAttributes Attributes(SafeFileHandle handle) =>
            GetFileInformationByHandle(handle, out var information)
                ? (FileAttributes)information.FileAttributes
                : throw new IOException("The provider file could not be inspected.", new Win32Exception(Marshal.GetLastWin32Error()));
    }
}
