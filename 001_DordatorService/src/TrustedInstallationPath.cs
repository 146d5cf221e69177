using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Dordator.Shared;

namespace Dordator.Service;

/// <summary>
/// A service executable in a trusted installation folder. Its folder chain and the file stay open
/// without delete sharing until this is disposed, so none of them can be renamed, replaced or
/// swapped for a link while the caller uses <see cref="ServicePath"/>.
/// </summary>
internal sealed class TrustedInstallationPath : IDisposable
{
    private const uint ReadAttributes = 0x80;
    private const uint OpenReparsePoint = 0x00200000;
    private const uint BackupSemantics = 0x02000000;
    private readonly List<SafeFileHandle> handles;

    private TrustedInstallationPath(string servicePath, List<SafeFileHandle> handles)
    {
        ServicePath = servicePath;
        this.handles = handles;
    }

    public string ServicePath { get; }

    /// <summary>Validates the running service executable.</summary>
    public static TrustedInstallationPath ValidateCurrent(bool allowStandaloneRoot, bool expectService, string? expectedVersion) =>
        ValidateEntry(Environment.ProcessPath ?? throw new InvalidOperationException("The service executable is unknown."),
            AppContext.BaseDirectory, allowStandaloneRoot, expectService, expectedVersion);

    /// <summary>
    /// The folder must be the machine-wide client or lie in the protected product folder; the
    /// user's own client folder counts only with <paramref name="allowStandaloneRoot"/>. With
    /// <paramref name="expectService"/> the TUN service must be registered with this executable.
    /// </summary>
    public static TrustedInstallationPath ValidateEntry(string servicePath, string directory, bool allowStandaloneRoot,
        bool expectService, string? expectedVersion)
    {
        directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        servicePath = Path.GetFullPath(servicePath);
        if (!string.Equals(servicePath, Path.Combine(directory, InstallationLayout.ServiceExecutable), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The service executable is not in its installation folder.");
        if (!(InstallationLayout.IsMachineClient(directory) || Within(directory, InstallationLayout.FixedServiceRoot) ||
              allowStandaloneRoot && Within(directory, InstallationLayout.UserClientRoot)))
            throw new InvalidDataException("The service is not in a trusted installation folder.");
        if (expectedVersion is not null && !MihomoDistribution.ValidVersion(expectedVersion))
            throw new ArgumentException("Official Mihomo version is invalid.");
        if (expectService && !string.Equals(RegisteredImage(Product.TunServiceName), servicePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The TUN service is not registered with this executable.");
        var handles = new List<SafeFileHandle>();
        try
        {
            // The root is opened first and the executable last, as each child is reached through
            // an already held parent.
            var chain = new Stack<string>();
            for (var item = new DirectoryInfo(directory); item is not null; item = item.Parent) chain.Push(item.FullName);
            foreach (var entry in chain) handles.Add(OpenIdentity(entry, true, false));
            handles.Add(OpenIdentity(servicePath, false, false));
            return new(servicePath, handles);
        }
        catch
        {
            foreach (var handle in handles) handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a folder or file for its attributes only. Delete is never shared, and for a file
    /// neither is write; a link is refused unless <paramref name="allowReparsePoint"/>.
    /// </summary>
    public static SafeFileHandle OpenIdentity(string path, bool directory, bool allowReparsePoint)
    {
        var handle = CreateFile(path, ReadAttributes, directory ? FileShare.ReadWrite : FileShare.Read, 0, FileMode.Open,
            OpenReparsePoint | (directory ? BackupSemantics : 0), 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), path);
        var attributes = File.GetAttributes(handle);
        if (attributes.HasFlag(FileAttributes.Directory) == directory &&
            (allowReparsePoint || !attributes.HasFlag(FileAttributes.ReparsePoint))) return handle;
        handle.Dispose();
        throw new InvalidDataException("The installation path is not an ordinary " + (directory ? "folder." : "file."));
    }

    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
    }

    private static bool Within(string directory, string root) =>
        (directory + Path.DirectorySeparatorChar).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>The executable a Windows service is registered with, without its arguments.</summary>
    private static string RegisteredImage(string service)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service);
        var image = Environment.ExpandEnvironmentVariables((key?.GetValue("ImagePath") as string ?? "").Trim());
        if (image.StartsWith('"')) return image.IndexOf('"', 1) is var close and > 0 ? image[1..close] : "";
        var exe = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? image : image[..(exe + 4)];
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
}
