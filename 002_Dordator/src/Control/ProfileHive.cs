/*
 * Wraps one registry key, either a user profile hive or a machine key, and checks the kernel's own
 * name for each handle against the name expected. ForUser reuses a hive already loaded under the
 * users root. Otherwise it pins the hive's directory, the hive file and its matching side files,
 * then loads the hive under a random hidden name. Open returns checked subkeys, and DeleteLeaf
 * removes a key through its handle. Dispose closes the root and unloads the hive only when this
 * instance loaded it, so callers must dispose every instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using StringTables;
using Dordator.Shared;

namespace Dordator.Control;

sealed class ProfileHive : IDisposable
{
    [DllImport("advapi32", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int RegLoadKeyW(IntPtr hive, string name, string path);

    [DllImport("advapi32", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int RegUnLoadKeyW(IntPtr hive, string name);

    [DllImport("ntdll")]
    static extern int NtQueryKey(SafeRegistryHandle key, int kind, IntPtr buffer,
        int length, out int size);

    [DllImport("ntdll")]
    static extern int NtDeleteKey(SafeRegistryHandle key);

    [DllImport("kernel32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr attributes,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

    [StructLayout(LayoutKind.Sequential)]
    struct FileInformation
    {
        internal FileAttributes Attributes;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    const uint FileReadAttributes = 0x80;
    const uint FileShareRead = 0x1;
    const uint FileShareWrite = 0x2;
    const uint OpenExisting = 3;
    const uint FileFlagOpenReparsePoint = 0x00200000;
    const uint FileFlagBackupSemantics = 0x02000000;

    readonly RegistryKey root;
    readonly string keyName;
    readonly string temporaryMount;
    /// <summary>
    /// This is the predefined HKEY_USERS handle value, used for loading and unloading hives.
    /// </summary>
    static readonly IntPtr Users = (IntPtr)unchecked((int)0x80000003);

    /// <summary>
    /// Takes ownership of root and disposes it if verification fails. temporaryMount is set only
    /// when this instance loaded the hive itself.
    /// </summary>
    ProfileHive(RegistryKey root, string name, bool temporary, string prefix = @"\REGISTRY\USER\")
    {
        this.root = root;
        keyName = prefix + name;
        temporaryMount = temporary ? name : null;
        try { Verify(root, keyName); }
        catch { root.Dispose(); throw; }
    }

    internal static ProfileHive ForMachineClasses()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return new ProfileHive(
            machine.OpenSubKey(StringTable.GetString336())
                ?? throw new IOException(StringTable.GetString337()),
            StringTable.GetString336(), false, StringTable.GetString338());
    }

    /// <summary>
    /// Returns null when the hive directory or hive file does not exist.
    /// </summary>
    internal static ProfileHive ForUser(string name, string hiveFile)
    {
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        var mounted = users.OpenSubKey(name);
        if (mounted != null) return new ProfileHive(mounted, name, false, StringTable.GetString339());

        var fileDirectory = Path.GetDirectoryName(hiveFile);
        using var directoryPin = UninstallDataFiles.PinExistingDirectory(fileDirectory, false);
        if (directoryPin is null) return null;
        using var hivePin = PinHiveFile(hiveFile);
        if (hivePin is null) return null;
        var hidden = StringTable.GetString340() + Guid.NewGuid().ToString(StringTable.GetString132());
        var pins = new List<SafeFileHandle>();
        int rc;
        try
        {
            // Among entries named after the hive file plus the table pattern, only those whose
            // suffix starts with the table prefix or '{' are pinned. They stay pinned while the
            // load runs.
            foreach (var file in Directory.EnumerateFileSystemEntries(fileDirectory, Path.GetFileName(hiveFile) + StringTable.GetString341()))
            {
                var suffix = file.Substring(hiveFile.Length);
                if (suffix.StartsWith(StringTable.GetString342(), StringComparison.OrdinalIgnoreCase) || suffix.StartsWith('{'))
                {
                    var pin = PinHiveFile(file);
                    if (pin != null) pins.Add(pin);
                }
            }
            rc = RegLoadKeyW(Users, hidden, hiveFile);
        }
        finally
        {
            foreach (var pin in pins) pin.Dispose();
        }
        // A failed load may mean another process mounted the profile in the meantime. Reopening it
        // by name covers that case before the error code is thrown.
        if (rc != 0)
        {
            var again = users.OpenSubKey(name);
            if (again != null) return new ProfileHive(again, name, false, StringTable.GetString339());
            throw new Win32Exception(rc, StringTable.GetString343());
        }
        try
        {
            return new ProfileHive(
                users.OpenSubKey(hidden) ?? throw new IOException(StringTable.GetString344()),
                hidden, true, StringTable.GetString339());
        }
        catch
        {
            // If the hidden key cannot be opened or verified, the hive is unloaded rather than
            // left mounted.
            RegUnLoadKeyW(Users, hidden);
            throw;
        }
    }

    internal RegistryKey Open(string relative, bool writable = false)
    {
        // Rejects an empty path and any empty component, as from leading, trailing or doubled
        // backslashes. It also rejects two table-defined component values and embedded NULs.
        if (string.IsNullOrEmpty(relative) || relative.Split('\\').Any(p =>
            p == "" || p == StringTable.GetString266() || p == StringTable.GetString417() || p.Contains('\0')))
            throw new ArgumentException(StringTable.GetString345(), StringTable.GetString346());
        var rights = RegistryRights.ExecuteKey;
        // Writable access adds only SetValue and Delete, not subkey creation. A missing key
        // returns null.
        if (writable) rights |= RegistryRights.SetValue | RegistryRights.Delete;
        var key = root.OpenSubKey(relative,
            writable ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.ReadSubTree,
            rights);
        if (key == null) return null;
        try { Verify(key, keyName + StringTable.GetString310() + relative); return key; }
        catch { key.Dispose(); throw; }
    }

    internal static void DeleteLeaf(RegistryKey leaf)
    {
        // Another branch has been added instead of a child: do not remove it
        if (leaf.SubKeyCount != 0) return;
        // Deleting through the open handle removes the exact key that was opened and verified, not
        // whatever the name resolves to now.
        var rc = NtDeleteKey(leaf.Handle);
        if (rc < 0) throw new Win32Exception((int)RtlNtStatusToDosError(rc));
    }

    [DllImport("ntdll")]
    static extern uint RtlNtStatusToDosError(int status);

    static void Verify(RegistryKey key, string expected)
    {
        // The first call passes an empty buffer only to learn the size needed. Sizes outside 6 to
        // 131072 bytes are refused before any allocation.
        NtQueryKey(key.Handle, 3, IntPtr.Zero, 0, out int size);
        if (size < 6 || size > 131072) throw new IOException(StringTable.GetString347());
        nint ptr = Marshal.AllocHGlobal(size);
        try
        {
            var rc = NtQueryKey(key.Handle, 3, ptr, size, out _);
            if (rc < 0) throw new Win32Exception((int)RtlNtStatusToDosError(rc));
            // The buffer is read as a 32-bit byte count followed by a UTF-16 name at offset 4. The
            // count must be even and fit the buffer, so for size 100 it can be at most 96, which
            // is 48 characters.
            var ownerLength = Marshal.ReadInt32(ptr);
            if (ownerLength < 0 || ownerLength > size - 4 || (ownerLength & 1) != 0
                || !string.Equals(Marshal.PtrToStringUni(ptr + 4, ownerLength / 2), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException(StringTable.GetString348());
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    static SafeFileHandle PinHiveFile(string path)
    {
        // Opens the path itself with only attribute-read access, without following reparse points,
        // and with backup semantics so a directory also opens. Error codes 2 and 3 mean the file
        // or path is missing and return null.
        var handle = CreateFileW(StringTable.GetString263() + path, FileReadAttributes, FileShareRead | FileShareWrite,
            IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint | FileFlagBackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (error is 2 or 3) return null;
            throw new Win32Exception(error);
        }
        try
        {
            if (!GetFileInformationByHandle(handle, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Directories, reparse points and files with more than one hard link are refused.
            if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || info.Links != 1)
                throw new IOException(StringTable.GetString349());
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    public void Dispose()
    {
        // The root handle is closed first so it does not keep the hive open during the unload.
        root.Dispose();
        if (temporaryMount is null) return;
        var rc = RegUnLoadKeyW(Users, temporaryMount);
        if (rc != 0) throw new Win32Exception(rc, StringTable.GetString350());
    }
}
