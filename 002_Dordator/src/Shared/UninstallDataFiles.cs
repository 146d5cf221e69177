using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dordator.Shared;

/// <summary>
/// Deletes the product's data during uninstall through pinned handles: a pinned directory cannot be
/// renamed or replaced by a link while it is open, and reparse points are never followed.
/// </summary>
internal static class UninstallDataFiles
{
    private const uint ReadAttributes = 0x80, Delete = 0x10000, GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint ShareRead = 1, ShareWrite = 2, ShareDelete = 4, OpenExisting = 3;
    private const uint OpenReparsePoint = 0x00200000, BackupSemantics = 0x02000000;
    private const uint DirectoryAttribute = 0x10, ReparseAttribute = 0x400;

    [DllImport("kernel32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint attributes,
        uint creation, uint flags, nint template);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out BasicInformation info, int size);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref byte deleteFile, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        internal long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        internal uint FileAttributes;
    }

    /// <summary>The product's data folders under one local application data folder.</summary>
    internal static string[] DataDirectories(string local) =>
        [Path.Combine(local, InstallationLayout.ProductDirectoryName)];

    /// <summary>
    /// Opens an existing directory without following a reparse point and holds it until disposed.
    /// Returns null when it does not exist; a directory that is a link throws.
    /// </summary>
    internal static IDisposable? PinExistingDirectory(string? path, bool writable)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var handle = Open(path, writable ? ReadAttributes | Delete : ReadAttributes, ShareRead | ShareWrite);
        if (handle is null) return null;
        if ((Attributes(handle) & (DirectoryAttribute | ReparseAttribute)) != DirectoryAttribute)
        {
            handle.Dispose();
            throw new IOException("The directory is a link or not a directory.");
        }
        return handle;
    }

    /// <summary>
    /// Opens an existing regular file without following a reparse point. Returns null when it does
    /// not exist; a link or a directory throws.
    /// </summary>
    internal static SafeFileHandle? PinExistingFile(string path, bool writable)
    {
        var handle = Open(path, GenericRead | (writable ? GenericWrite | Delete : 0), ShareRead | ShareDelete);
        if (handle is null) return null;
        if ((Attributes(handle) & (DirectoryAttribute | ReparseAttribute)) != 0)
        {
            handle.Dispose();
            throw new IOException("The file is a link or a directory.");
        }
        return handle;
    }

    /// <summary>
    /// Deletes a file only when the check proves it is ours, through the handle the check read.
    /// A missing file counts as deleted; a file the check refuses is kept and returns false.
    /// </summary>
    internal static bool DeleteFileIfMatches(string path, Func<Stream, bool> owns)
    {
        try
        {
            using var handle = PinExistingFile(path, true);
            if (handle is null) return true;
            using (var stream = new FileStream(handle, FileAccess.Read, 1, false))
            {
                if (!owns(stream)) return false;
            }
            return MarkDeleted(handle);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { return false; }
    }

    /// <summary>Removes a directory when it is empty; a missing directory counts as removed.</summary>
    internal static bool RemoveEmptyDirectory(string path)
    {
        try
        {
            using var handle = Open(path, ReadAttributes | Delete, ShareRead | ShareWrite | ShareDelete);
            if (handle is null) return true;
            if ((Attributes(handle) & ReparseAttribute) == 0 && Directory.EnumerateFileSystemEntries(path).Any()) return false;
            return MarkDeleted(handle);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { return false; }
    }

    /// <summary>
    /// Deletes each data folder under a local application data folder, keeping the listed full
    /// paths (files that a later repair still needs).
    /// </summary>
    internal static bool DeleteProfileData(string local, IReadOnlyCollection<string>? privateFiles)
    {
        bool success = true;
        foreach (var root in DataDirectories(local))
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var preserve = (privateFiles ?? [])
                .Select(Path.GetFullPath)
                .Where(p => p.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .Select(p => Path.GetRelativePath(full, p))
                .ToArray();
            success &= DeleteTree(full, preserve);
        }
        return success;
    }

    /// <summary>
    /// Deletes a folder and everything in it except the given relative paths and their parents.
    /// Links inside are removed as links; their targets are never entered. Returns true when
    /// nothing but the kept paths is left.
    /// </summary>
    internal static bool DeleteTree(string root, IReadOnlyCollection<string>? preserveRelativePaths = null)
    {
        var keep = (preserveRelativePaths ?? [])
            .Select(p => Path.GetFullPath(Path.Combine(root, p)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var pin = PinExistingDirectory(root, true);
            if (pin is null) return true;
            // The emptied root goes through the handle held: it shares no delete, so opening it
            // again for delete would be refused.
            return DeleteChildren(Path.GetFullPath(root), keep) && (keep.Count > 0 || MarkDeleted((SafeFileHandle)pin));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { return false; }
    }

    private static bool DeleteChildren(string directory, HashSet<string> keep)
    {
        bool success = true;
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            try
            {
                var full = entry.FullName;
                if (keep.Contains(full)) continue;
                bool holdsKept = keep.Any(k => k.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                if (entry.Attributes.HasFlag(FileAttributes.Directory) && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    success &= DeleteChildren(full, keep);
                    if (!holdsKept) success &= RemoveEmptyDirectory(full);
                }
                else if (entry.Attributes.HasFlag(FileAttributes.Directory))
                {
                    // A directory link is removed itself, never its target.
                    Directory.Delete(full);
                }
                else
                {
                    entry.Attributes = FileAttributes.Normal;
                    File.Delete(full);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { success = false; }
        }
        return success;
    }

    private static SafeFileHandle? Open(string path, uint access, uint share)
    {
        var handle = CreateFileW(@"\\?\" + Path.GetFullPath(path), access, share, 0, OpenExisting,
            OpenReparsePoint | BackupSemantics, 0);
        if (!handle.IsInvalid) return handle;
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();
        // File or path not found means there is nothing to pin.
        if (error is 2 or 3) return null;
        throw new Win32Exception(error);
    }

    private static uint Attributes(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandleEx(handle, 0, out var info, Marshal.SizeOf<BasicInformation>()))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return info.FileAttributes;
    }

    private static bool MarkDeleted(SafeFileHandle handle)
    {
        // FileDispositionInfo: the object goes when its last handle closes.
        byte delete = 1;
        return SetFileInformationByHandle(handle, 4, ref delete, 1);
    }
}
