using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Dordator.Client.Runtime;

/// <summary>
/// The Windows per-user proxy setting (WinINet). Before the client points it at its local port it
/// records the user's own setting in a journal beside its data; restoring puts that setting back,
/// but only while the proxy still shows what the client applied, so a setting the user changed
/// since is never overwritten. A logon entry restores the setting if the client did not.
/// </summary>
internal sealed partial class SystemProxyManager
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string Loopback = "127.0.0.1:";
    /// <summary>The bypass list the client applies when the user had none: local names stay direct.</summary>
    private const string DefaultBypass = "localhost;127.*;10.*;172.16.*;192.168.*;<local>";
    /// <summary>The argument with which the logon entry starts the client to restore the proxy.</summary>
    internal const string RestoreArgument = "--restore-proxy";

    private readonly string directory;

    internal SystemProxyManager(string directory) => this.directory = Path.GetFullPath(directory);

    /// <summary>The user's proxy setting: the registry values and the connection flags.</summary>
    public sealed record ProxyState(int? Enabled, string? Server, string? Override, string? AutoConfigUrl, int? Flags);

    private sealed record Lease(ProxyState Before, ProxyState Applied);

    private string JournalPath => Path.Combine(directory, baa.dli.aOe());

    internal bool HasRecoveryJournal => File.Exists(JournalPath);

    /// <summary>The local port the journal says the proxy points at, or null without a journal.</summary>
    internal int? Port => ReadLease() is { Applied.Server: { } server } && server.StartsWith(Loopback, StringComparison.Ordinal)
        && int.TryParse(server.AsSpan(Loopback.Length), out int port) ? port : null;

    /// <summary>Failures that mean the proxy setting could not be applied or put back.</summary>
    internal static bool IsRecoveryFailure(Exception error) => error is SystemProxyApplyException or IOException
        or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception;

    /// <summary>
    /// Points the user's proxy at the local port. The user's own setting is recorded first, once:
    /// a journal left by an earlier run keeps the setting it recorded.
    /// </summary>
    internal void Enable(int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var before = ReadLease()?.Before ?? Read();
        var applied = Target(port, before);
        Directory.CreateDirectory(directory);
        var temporary = JournalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new Lease(before, applied)));
        File.Move(temporary, JournalPath, true);
        SetLogonRegistration(true);
        try { Write(applied); }
        catch (Exception error) when (IsRecoveryFailure(error) && error is not SystemProxyApplyException)
        {
            throw new SystemProxyApplyException(error);
        }
    }

    /// <summary>Run from the logon entry: puts back the user's setting if a session ended without doing so.</summary>
    internal void RestoreAtLogon() => Restore();

    /// <summary>
    /// Puts back the recorded setting while the proxy still shows what the client applied; then
    /// the journal and the logon entry go. While something listens on the client's port the proxy
    /// may still be live: the journal and the logon entry stay for the session that ends it.
    /// </summary>
    internal void Restore() => Restore(false);

    /// <summary>
    /// The restore; <paramref name="stopping"/> is the session's own stop, which puts the setting
    /// back before its core ends, so the core's listener does not keep it.
    /// </summary>
    private void Restore(bool stopping)
    {
        if (ReadLease() is not { } lease)
        {
            SetLogonRegistration(false);
            return;
        }
        if (!stopping && Listening(lease.Applied)) return;
        var current = Read();
        if (SameProxy(current, lease.Applied)) Write(lease.Before);
        File.Delete(JournalPath);
        SetLogonRegistration(false);
    }

    /// <summary>The uninstaller's restore: the same rules, and the logon entry goes whatever happens.</summary>
    internal void RestoreForUninstall()
    {
        try { Restore(); }
        finally { SetLogonRegistration(false); }
    }

    private Lease? ReadLease()
    {
        try
        {
            var bytes = File.ReadAllBytes(JournalPath);
            if (bytes.Length > 128 * 1024) throw new InvalidDataException("The proxy journal is too large.");
            return JsonSerializer.Deserialize<Lease>(bytes) is { Before: not null, Applied: not null } lease ? lease : null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    private static ProxyState Target(int port, ProxyState before)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        return new(1, Loopback + port, before.Override ?? DefaultBypass, null, ProxyDirect | ProxyServerFlag);
    }

    private static bool SameProxy(ProxyState current, ProxyState applied) =>
        current.Enabled == applied.Enabled && current.Server == applied.Server && current.AutoConfigUrl is null;

    private static bool Listening(ProxyState applied) =>
        applied.Server is { } server && int.TryParse(server.AsSpan(Loopback.Length), out int port)
        && IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port
            && (e.Address.Equals(IPAddress.Loopback) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any)));

    private static ProxyState Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettings);
        object? Value(string name) => key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        int enabled = Value("ProxyEnable") as int? ?? 0;
        string? autoConfig = Value("AutoConfigURL") as string;
        return new(Value("ProxyEnable") as int?, Value("ProxyServer") as string, Value("ProxyOverride") as string, autoConfig,
            ProxyDirect | (enabled == 1 ? ProxyServerFlag : 0) | (autoConfig is null ? 0 : ProxyAutoUrl));
    }

    /// <summary>Writes the registry values, then the connection options, and tells running programs.</summary>
    private static void Write(ProxyState state)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings, true))
        {
            void Set(string name, object? value, RegistryValueKind kind)
            {
                if (value is null) key.DeleteValue(name, false);
                else key.SetValue(name, value, kind);
            }
            Set("ProxyEnable", state.Enabled, RegistryValueKind.DWord);
            Set("ProxyServer", state.Server, RegistryValueKind.String);
            Set("ProxyOverride", state.Override, RegistryValueKind.String);
            Set("AutoConfigURL", state.AutoConfigUrl, RegistryValueKind.String);
        }
        SetConnectionOptions(state);
    }

    /// <summary>
    /// Registers or removes the logon entry that starts the client with
    /// <see cref="RestoreArgument"/>, so a proxy left pointing at a stopped client is put back.
    /// </summary>
    internal static void SetLogonRegistration(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(baa.dli.aaa(), true);
        if (enabled && Environment.ProcessPath is { } executable)
            key.SetValue(baa.dli.aOm(), Command(executable), RegistryValueKind.String);
        else if (!enabled)
            key.DeleteValue(baa.dli.aOm(), false);
    }

    private static string Command(string executable) => "\"" + executable + "\" " + RestoreArgument;

    /// <summary>The full form of a path, or null when Windows cannot give it.</summary>
    internal static Func<string, string?> LongExecutable { get; } = path => PathForm(path, GetLongPathNameW);

    /// <summary>The 8.3 form of a path, or null when the volume keeps none.</summary>
    internal static Func<string, string?> ShortExecutable { get; } = path => PathForm(path, GetShortPathNameW);

    /// <summary>True when a logon command is the restore command of the executable under any spelling of its path.</summary>
    internal static bool OwnsRecoveryCommand(string command, string executable,
        Func<string, string?> longExecutable, Func<string, string?> shortExecutable) =>
        new[] { executable, longExecutable(executable), shortExecutable(executable) }
            .OfType<string>().Any(path => string.Equals(command, Command(path), StringComparison.OrdinalIgnoreCase));

    private delegate uint PathConversion(string path, char[] buffer, uint length);

    private static string? PathForm(string path, PathConversion convert)
    {
        var buffer = new char[32768];
        uint length = convert(path, buffer, (uint)buffer.Length);
        return length is 0 || length >= buffer.Length ? null : new string(buffer, 0, (int)length);
    }

    private const int ProxyDirect = 1, ProxyServerFlag = 2, ProxyAutoUrl = 4;
    private const int OptionFlags = 1, OptionServer = 2, OptionBypass = 3, OptionAutoConfigUrl = 4;
    private const int PerConnectionOption = 75, SettingsChanged = 39, Refresh = 37;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OptionList
    {
        public int Size;
        public nint Connection;
        public int OptionCount;
        public int OptionError;
        public nint Options;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct Option
    {
        [FieldOffset(0)] public int Kind;
        [FieldOffset(8)] public int Number;
        [FieldOffset(8)] public nint Text;
    }

    /// <summary>Sets the default connection's options through WinINet so running programs take them at once.</summary>
    private static void SetConnectionOptions(ProxyState state)
    {
        var texts = new[] { state.Server, state.Override, state.AutoConfigUrl }.Select(Marshal.StringToHGlobalUni).ToArray();
        var options = new[]
        {
            new Option { Kind = OptionFlags, Number = state.Flags ?? ProxyDirect },
            new Option { Kind = OptionServer, Text = texts[0] },
            new Option { Kind = OptionBypass, Text = texts[1] },
            new Option { Kind = OptionAutoConfigUrl, Text = texts[2] },
        };
        int size = Marshal.SizeOf<Option>();
        nint block = Marshal.AllocHGlobal(size * options.Length);
        try
        {
            for (int i = 0; i < options.Length; i++) Marshal.StructureToPtr(options[i], block + i * size, false);
            var list = new OptionList { Size = Marshal.SizeOf<OptionList>(), OptionCount = options.Length, Options = block };
            if (!InternetSetOptionW(0, PerConnectionOption, ref list, list.Size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            InternetSetOptionW(0, SettingsChanged, 0, 0);
            InternetSetOptionW(0, Refresh, 0, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(block);
            foreach (var text in texts) if (text != 0) Marshal.FreeHGlobal(text);
        }
    }

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool InternetSetOptionW(nint internet, int option, ref OptionList buffer, int length);

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool InternetSetOptionW(nint internet, int option, nint buffer, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetLongPathNameW(string path, [Out] char[] buffer, uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetShortPathNameW(string path, [Out] char[] buffer, uint length);
}
