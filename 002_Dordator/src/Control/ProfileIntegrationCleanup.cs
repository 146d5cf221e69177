/*
 * Removes what a client install left in a user profile and on the machine: Run values, handlers,
 * notification registrations, shortcuts, a self-signed CA certificate and a proxy setting. Each
 * item goes only when its stored content still matches what the client itself writes. Clean runs
 * its steps through MachineProfileUninstall.TryClean, so a failing step does not stop the others,
 * and it throws once at the end if any step failed. Registry edits read first, reopen for writing
 * and check again. File deletions go through pinned handles and a content test such as OwnsLink.
 * Proxy restore reads a JSON journal of the before and applied states and writes back only while
 * the registry still shows the applied state.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using StringTables;
using Dordator.Shared;
namespace Dordator.Control;
internal static partial class ProfileIntegrationCleanup
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Adopted = @"Software\dordator\WindowsDesktop\AdoptedLinks";
    private const string Folders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
    private const string Internet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// Only a start whose sole argument is exactly this string (ordinal, case-sensitive) makes
    /// TryOpenInstalledClient open DesktopUri.
    /// </summary>
    private const string BridgeArgument = "--open-installed-client";
    private const string DesktopUri = "dordator-desktop-launch://open";
    /// <summary>
    /// Used by CleanRunEntries to get the short-path form of an executable whose quoted command is
    /// over 260 characters.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetShortPathNameW(string path, StringBuilder result, int length);
    /// <summary>
    /// Supplies the code page that Decode uses for non-wide strings in shortcut files.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetACP")]
    private static extern uint GetACP();
    /// <summary>
    /// Used by MatchesCertificate to turn a serialized certificate blob from the registry into a
    /// context whose encoded bytes can be compared.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertAddSerializedElementToStore")]
    private static extern bool CertAddSerializedElementToStore(nint store, byte[] element, int length, int disposition, int flags, int contexts, out int type, out nint context);
    /// <summary>
    /// Releases the context created in MatchesCertificate; it is called from that method's finally
    /// block.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext")]
    private static extern bool CertFreeCertificateContext(nint context);
    /// <summary>
    /// Removes everything for one profile. A null classes skips handlers and notifications, and a
    /// null profile skips shortcuts. When proxyUnconfirmed is given, a failed proxy restore calls
    /// it instead of counting as a failure.
    /// </summary>
    internal static void Clean(ProfileHive user, ProfileHive classes, string local, string app, string? profile = null, string? previousLocal = null, Action? proxyUnconfirmed = null)
    {
        // previousLocal falls back to local, and Distinct with the case-insensitive comparer
        // merges the two when they are equal, so each folder is visited once.
        var folders = new[] { local, previousLocal ?? local }.Distinct(Equal).ToArray();
        // The candidate executables are app plus one path under each folder, each expanded through
        // ClientExecutable.CompatiblePaths. Duplicates that differ only in case are dropped.
        var executables = folders.Select(folder => Path.Combine(folder, StringTable.GetString228(), StringTable.GetString229())).Prepend(app).SelectMany(path => ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(path))).Distinct(Equal).ToArray();
        var cacheComplete = true;
        // Proxy and certificate receipts are looked for in every data directory of every folder,
        // once per distinct directory.
        foreach (var root in folders.SelectMany(UninstallDataFiles.DataDirectories).Distinct(Equal)) {
            // A failed proxy restore leaves cacheComplete untouched only when the caller supplied
            // proxyUnconfirmed.
            if (!MachineProfileUninstall.TryClean(
                    StringTable.GetString351(),
                    () => RestoreProxy(user, Path.Combine(root, StringTable.GetString458()))))
                if (proxyUnconfirmed == null)
                    cacheComplete = false;
                else
                    proxyUnconfirmed();

            // bool &= always evaluates its right side, even when cacheComplete is already false,
            // so every later step still runs after an earlier one fails.
            cacheComplete &= MachineProfileUninstall.TryClean(
                StringTable.GetString352(),
                () => RemoveCertificate(
                    user,
                    Path.Combine(root, StringTable.GetString459(), StringTable.GetString460())));
        }
        cacheComplete &= MachineProfileUninstall.TryClean(
            StringTable.GetString353(),
            () => CleanRunEntries(user, executables, app));
        cacheComplete &= MachineProfileUninstall.TryClean(
            StringTable.GetString354(),
            () => RemoveLegacyBridge(user, app));
        if (classes != null)
        {
            cacheComplete &= MachineProfileUninstall.TryClean(
                StringTable.GetString355(),
                () => RemoveHandlers(classes, executables));
            // There is one notification step per executable, each counted on its own, so one
            // failure does not skip the others.
            foreach (var exe in executables)
                cacheComplete &= MachineProfileUninstall.TryClean(
                    StringTable.GetString356(),
                    () => RemoveNotification(user, classes, exe));
        }
        if (profile != null)
            cacheComplete &= MachineProfileUninstall.TryClean(
                StringTable.GetString357(),
                () => CleanShortcuts(user, profile, executables));
        // The IOException comes only after all steps have run, so partial cleanup is kept and the
        // caller still learns that something remains.
        if (!cacheComplete)
            throw new IOException(StringTable.GetString358());
    }
    /// <summary>
    /// Performs the same removals for an older layout, plus the bridge Run values and the handler
    /// and shortcut forms tied to legacyServiceExe. The calls are direct rather than through
    /// TryClean, so the first exception stops the remaining steps and propagates.
    /// </summary>
    internal static void CleanLegacyEntries(ProfileHive user, ProfileHive classes, string profile, string legacyApp, string? legacyServiceExe)
    {
        var executables = ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(legacyApp));
        CleanRunEntries(user, executables, legacyApp);
        RemoveBridgeRun(user, legacyServiceExe!);
        if (classes != null)
        {
            RemoveHandlers(classes, executables, legacyServiceExe);
            foreach (var exe in executables)
                RemoveNotification(user, classes, exe);
        }
        // A non-null legacyServiceExe sends CleanShortcuts down its fixed-name branch and stops it
        // from pruning the shell keys.
        CleanShortcuts(user, profile, executables, legacyServiceExe, false);
    }

    /// <summary>
    /// For each executable, removes two Run-style values only if their data equals the exact
    /// command the client writes. One value holds the quoted path alone; the other holds the quoted
    /// path plus a suffix.
    /// </summary>
    private static void CleanRunEntries(ProfileHive user, string[] executables, string app)
    {
        foreach (var exe in executables)
        {
            RemoveString(user, StringTable.GetString53(), StringTable.GetString54(), Quote(exe));
            RemoveString(user, StringTable.GetString53(), StringTable.GetString359(), Quote(exe) + StringTable.GetString360());
            // When the quoted command with its suffix would exceed 260 characters and the
            // executable sits directly in app, the value is also matched in short-path form. The
            // length test counts both quote characters and the suffix.
            if (Quote(exe).Length + StringTable.GetString360().Length > 260 && Equal.Equals(Path.GetDirectoryName(exe), app))
            {
                var shortPath = new StringBuilder(261);
                // A return of 0 means failure, and a value of 261 or more means the buffer was too
                // small, so only 1 to 260 gives a usable short path.
                var read = GetShortPathNameW(exe, shortPath, shortPath.Capacity);
                if (read > 0 && read < shortPath.Capacity)
                    RemoveString(user, StringTable.GetString53(), StringTable.GetString359(), Quote(shortPath.ToString()) + StringTable.GetString360());
            }
        }
    }
    /// <summary>
    /// Wraps s in the same delimiter on both sides; commands are compared in this quoted form.
    /// </summary>
    private static string Quote(string s) => StringTable.GetString33() + s + StringTable.GetString33();
    /// <summary>
    /// Removes the bridge Run values only when the machine-wide install matches app. A recorded
    /// install location must equal app after its trailing separator is trimmed. With no location,
    /// removal happens only when none of the three machine keys exists.
    /// </summary>
    private static void RemoveLegacyBridge(ProfileHive user, string app)
    {
        // Registry64 reads the 64-bit view even from a 32-bit process.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var uninstall = machine.OpenSubKey(StringTable.GetString242());
        var installLocation = String(uninstall, StringTable.GetString240());
        if (!string.IsNullOrEmpty(installLocation))
        {
            if (!Equal.Equals(Path.TrimEndingDirectorySeparator(installLocation), app)) return;
        }
        else
        {
            using var appPaths = machine.OpenSubKey(StringTable.GetString246());
            using var productMsi = machine.OpenSubKey(StringTable.GetString294());
            if (uninstall != null || appPaths != null || productMsi != null) return;
        }
        // The service executable path is built from InstallationLayout.FixedServiceRoot, not from
        // app.
        RemoveBridgeRun(user, Path.Combine(InstallationLayout.FixedServiceRoot, StringTable.GetString227(), StringTable.GetString239()));
    }
    /// <summary>
    /// Removes the bridge command in both Run forms that CleanRunEntries uses: the quoted service
    /// path with its argument, and the same followed by the extra suffix.
    /// </summary>
    private static void RemoveBridgeRun(ProfileHive user, string serviceExe)
    {
        var command = Quote(serviceExe) + StringTable.GetString361();
        RemoveString(user, StringTable.GetString53(), StringTable.GetString54(), command);
        RemoveString(user, StringTable.GetString53(), StringTable.GetString359(), command + StringTable.GetString360());
    }
    /// <summary>
    /// The bridge start: the bridge argument alone opens the installed client through its desktop
    /// launch URI. Returns null for any other start, 2 for extra arguments, 1 if the open throws,
    /// else 0.
    /// </summary>
    internal static int? TryOpenInstalledClient(string[] args, Action<string> open)
    {
        if (args.Length == 0 || args[0] != BridgeArgument) return null;
        if (args.Length != 1) return 2;
        try
        {
            open(DesktopUri);
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }
    /// <summary>
    /// Returns the raw, unexpanded text only for REG_SZ values. An expandable, multi-string or
    /// binary value, a missing value and a null key all give null.
    /// </summary>
    private static string? String(RegistryKey? key, string name)
        => key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value &&
           key.GetValueKind(name) == RegistryValueKind.String ? value : null;
    /// <summary>
    /// Deletes name only when its current string equals one of expected, ignoring case. The
    /// read-only open avoids asking for write access when nothing matches. The writable key is
    /// checked again, so a value changed between the two opens is kept.
    /// </summary>
    private static void RemoveString(ProfileHive hive, string path, string name, params string[] expected)
    {
        using (var key = hive.Open(path, false))
            if (!expected.Contains(String(key, name), Equal)) return;
        using var write = hive.Open(path, true);
        if (write != null && expected.Contains(String(write, name), Equal)) write.DeleteValue(name, false);
    }
    /// <summary>
    /// Deletes the key at path only when it exists and holds no values and no subkeys. Both the
    /// read handle and the writable handle are checked.
    /// </summary>
    private static void Prune(ProfileHive hive, string path)
    {
        using (var key = hive.Open(path, false))
            if (key == null || key.ValueCount != 0 || key.SubKeyCount != 0) return;
        using var write = hive.Open(path, true);
        if (write != null && write.ValueCount == 0 && write.SubKeyCount == 0) ProfileHive.DeleteLeaf(write);
    }
    /// <summary>
    /// Removes three handlers, the first with no argument, whose command matches one of the
    /// executables. When legacyServiceExe is given, the service command form also counts as a
    /// match.
    /// </summary>
    private static void RemoveHandlers(ProfileHive hive, string[] executables, string? legacyServiceExe = null)
    {
        void RemoveHandler(string handler, string argument)
        {
            // With no argument the command is the bare quoted executable. Otherwise the argument
            // is wrapped in two fixed pieces and appended, so each handler matches only its own
            // command text.
            var verb = argument.Length == 0
                ? StringTable.GetString49()
                : StringTable.GetString72() + argument + StringTable.GetString73();
            IEnumerable<(string exe, string carrier)> expected = executables.Select(exe => (exe: Quote(exe) + verb, carrier: exe));
            if (legacyServiceExe != null)
            {
                // The carrier for the service form lives two levels above the executable. For
                // X\Y\svc.exe, the two GetDirectoryName calls give X, and the fixed name is
                // combined onto it.
                var carrier = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(legacyServiceExe))!, StringTable.GetString389());
                expected = expected.Append((exe: Quote(legacyServiceExe) + StringTable.GetString361() + verb, carrier: carrier));
            }
            RemoveOwnedHandler(hive, handler, argument, expected);
        }
        RemoveHandler(StringTable.GetString42(), StringTable.GetString49());
        RemoveHandler(StringTable.GetString43(), StringTable.GetString137());
        RemoveHandler(StringTable.GetString44(), StringTable.GetString140());
    }

    /// <summary>
    /// Removes one handler only when its command value is one the client writes. The matched entry
    /// also picks which carrier-based value beside it may be removed.
    /// </summary>
    private static void RemoveOwnedHandler(ProfileHive hive, string handler, string argument,
        IEnumerable<(string exe, string carrier)> expected)
    {
        var commandPath = handler + StringTable.GetString45();
        using (var command = hive.Open(commandPath, false))
        {
            // A missing command key, or one carrying a particular extra value name, leaves the
            // whole handler alone.
            if (command == null || command.GetValueNames().Contains(StringTable.GetString71(), Equal)) return;
            var current = String(command, StringTable.GetString49());
            // The default tuple has a null exe, which is how the next line detects that nothing
            // matched.
            var owned = expected.FirstOrDefault(item => Equal.Equals(current, item.exe));
            if (owned.exe == null) return;
            using var open = hive.Open(handler, false);
            // For the handler without an argument, two more values on the handler key must also
            // hold the client's own data; otherwise nothing is removed.
            if (argument.Length == 0 &&
                (!Equal.Equals(String(open, StringTable.GetString49()), StringTable.GetString55()) ||
                 String(open, StringTable.GetString56()) != StringTable.GetString49()))
                return;
            RemoveString(hive, commandPath, StringTable.GetString49(), owned.exe);
            RemoveString(hive, handler + StringTable.GetString48(), StringTable.GetString49(),
                Quote(owned.carrier) + StringTable.GetString60());
            // This handler also owns entries under four association keys. Each entry is removed
            // only if its data matches, and each key is pruned if that leaves it empty.
            if (argument == StringTable.GetString140())
            {
                RemoveString(hive, handler, StringTable.GetString49(), StringTable.GetString63(), StringTable.GetString64());
                foreach (var association in new[] { StringTable.GetString65(), StringTable.GetString66(), StringTable.GetString67(), StringTable.GetString68() })
                {
                    var path = association + StringTable.GetString69();
                    RemoveString(hive, path, handler, StringTable.GetString49());
                    Prune(hive, path);
                }
            }
            else
            {
                // The handler key's own value is removed only if it holds the text the client
                // writes for this kind of handler.
                if (argument.Length == 0)
                    RemoveString(hive, handler, StringTable.GetString49(), StringTable.GetString55());
                else
                    RemoveString(hive, handler, StringTable.GetString49(), StringTable.GetString61(), StringTable.GetString62());
                RemoveString(hive, handler, StringTable.GetString56(), StringTable.GetString49());
            }
            // Each listed key under the handler is deleted only if it is now empty; a key still
            // holding other data stays.
            foreach (var suffix in new[] { StringTable.GetString45(), StringTable.GetString46(), StringTable.GetString47(), StringTable.GetString48(), StringTable.GetString49() })
                Prune(hive, handler + suffix);
        }
    }
    /// <summary>
    /// Removes the notification registration for exe from classes. Its per-user entry is removed
    /// from user only if no other source in classes shares the same GUID.
    /// </summary>
    private static void RemoveNotification(ProfileHive user, ProfileHive classes, string exe)
    {
        // The source name is the path with backslashes turned into dots, so C:\App\client.exe
        // becomes C:.App.client.exe.
        var source = exe.Replace('\\', '.');
        var sourcePath = StringTable.GetString362() + source;
        using (var sourceKey = classes.Open(sourcePath, false))
        {
            var raw = String(sourceKey, StringTable.GetString363());
            // A missing or non-GUID value stops here and leaves both hives untouched.
            if (!Guid.TryParse(raw, out var id)) return;
            using var all = classes.Open(StringTable.GetString364(), false);
            var shared = false;
            // Every other listed source is read, and the first one with the same GUID marks the
            // GUID as shared. The current source is skipped by name, ignoring case.
            foreach (var item in all?.GetSubKeyNames() ?? [])
            {
                if (Equal.Equals(item, source)) continue;
                using var otherKey = classes.Open(StringTable.GetString362() + item, false);
                if (Guid.TryParse(String(otherKey, StringTable.GetString363()), out var other) && other == id)
                {
                    shared = true;
                    break;
                }
            }
            if (!shared)
            {
                // The per-user key is named from the GUID in a fixed format. It is deleted only
                // when it has no subkeys, checked on both handles; values alone don't keep it.
                var windows = StringTable.GetString365() + id.ToString(StringTable.GetString366());
                using (var key = user.Open(windows, false))
                    if (key != null && key.SubKeyCount == 0)
                        using (var write = user.Open(windows, true)) if (write != null && write.SubKeyCount == 0) ProfileHive.DeleteLeaf(write);
            }
            // The GUID value is removed only if it still equals the raw text read above. The
            // source key is then pruned if empty.
            RemoveString(classes, sourcePath, StringTable.GetString363(), raw);
            Prune(classes, sourcePath);
        }
    }
    /// <summary>
    /// Personal-install form: the executables come from app, and CleanShortcuts takes its
    /// fixed-name branch.
    /// </summary>
    internal static void CleanPersonalShortcuts(ProfileHive hive, string profile, string app)
        => CleanShortcuts(hive, profile, ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(app)), null, true);
    /// <summary>
    /// Walks two shell folders. Each directory comes from the user's shell-folder value with its
    /// placeholders replaced by profile, or is profile plus a default leaf when the value is unset.
    /// </summary>
    private static void CleanShortcuts(ProfileHive hive, string profile, string[] executables, string? legacyServiceExe = null, bool personalInstall = false)
    {
        using var shell = hive.Open(StringTable.GetString314(), false);
        using var commandNames = hive.Open(StringTable.GetString39(), false);
        foreach (var item in new[] {
            (StringTable.GetString228(), StringTable.GetString228(), StringTable.GetString367()),
            (StringTable.GetString368(), StringTable.GetString369(), StringTable.GetString368()) })
        {
            // The value is read unexpanded, so its placeholders can be replaced with this
            // profile's path instead of the running user's environment.
            var value = shell?.GetValue(item.Item1, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            var directory = string.IsNullOrEmpty(value) ? Path.Combine(profile, item.Item3)
                : value.Replace(StringTable.GetString323(), profile, StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.GetString370(), Path.Combine(profile, StringTable.GetString297(), StringTable.GetString371()),
                        StringComparison.OrdinalIgnoreCase);
            void Remove(string leaf) => RemoveShortcut(Path.Combine(directory, leaf), executables, legacyServiceExe);
            // Directories that are relative, or that resolve outside the trimmed profile plus the
            // fixed string, are skipped. No shortcut outside the profile is touched for that
            // folder.
            if (!Path.IsPathFullyQualified(directory) ||
                !Path.GetFullPath(directory).StartsWith(Path.TrimEndingDirectorySeparator(profile) + StringTable.GetString310(),
                    StringComparison.OrdinalIgnoreCase)) continue;
            // Legacy and personal cleanup remove fixed leaf names without consulting the recorded
            // command name.
            if (legacyServiceExe is not null || personalInstall)
            {
                Remove(StringTable.GetString70());
                if (item.Item2 == StringTable.GetString228()) Remove(StringTable.GetString372());
                continue;
            }
            // Otherwise the first folder always gets one fixed leaf tried. The other leaf is
            // removed only when the command-name key records exactly that leaf for this folder,
            // and that record is then cleared.
            if (item.Item2 == StringTable.GetString228()) Remove(StringTable.GetString331());
            if (!Equal.Equals(String(commandNames, item.Item2), StringTable.GetString70())) continue;
            Remove(StringTable.GetString70());
            RemoveString(hive, StringTable.GetString39(), item.Item2, StringTable.GetString70());
        }
        // Outside legacy mode, each of the three keys is pruned if it is empty.
        if (legacyServiceExe is null)
            foreach (var suffix in new[] {
                StringTable.GetString39(),
                StringTable.GetString40(),
                StringTable.GetString41() })
                Prune(hive, suffix);
    }
    /// <summary>
    /// Cleans machine-wide shortcuts for app. Only the direct executable in app counts as a target,
    /// not its compatible variants.
    /// </summary>
    internal static void CleanCommonShortcuts(string app) => RemoveCommonLinks(
        [ClientExecutable.InDirectory(app)], null, (Environment.SpecialFolder.CommonDesktopDirectory, StringTable.GetString331()),
        (Environment.SpecialFolder.CommonDesktopDirectory, StringTable.GetString70()),
        (Environment.SpecialFolder.CommonPrograms, StringTable.GetString70()),
        (Environment.SpecialFolder.CommonPrograms, StringTable.GetString372()),
        (Environment.SpecialFolder.CommonPrograms, StringTable.GetString373()));
    /// <summary>
    /// Legacy machine-wide cleanup: removes three common shortcuts, then the handlers in the
    /// machine classes hive, which is disposed after use.
    /// </summary>
    internal static void CleanLegacyCommonShortcuts(string legacyApp, string? legacyServiceExe)
    {
        var targets = ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(legacyApp));
        RemoveCommonLinks(
            targets, legacyServiceExe, (Environment.SpecialFolder.CommonDesktopDirectory, StringTable.GetString70()),
            (Environment.SpecialFolder.CommonPrograms, StringTable.GetString70()),
            (Environment.SpecialFolder.CommonPrograms, StringTable.GetString372()));
        using var machineClasses = ProfileHive.ForMachineClasses();
        RemoveHandlers(machineClasses, targets, legacyServiceExe);
    }
    /// <summary>
    /// An empty folder path throws IOException, so links after it are not processed. Relative
    /// paths, paths starting with a particular prefix and folders on network drives are skipped.
    /// </summary>
    private static void RemoveCommonLinks(string[] targets, string? legacyServiceExe, params (Environment.SpecialFolder Folder, string File)[] links)
    {
        foreach (var link in links)
        {
            var raw = Environment.GetFolderPath(link.Folder, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(raw))
                throw new IOException(StringTable.GetString374());
            if (!Path.IsPathFullyQualified(raw) || raw.StartsWith(StringTable.GetString324(), StringComparison.Ordinal))
                continue;
            var root = Path.GetPathRoot(raw);
            if (new DriveInfo(root!).DriveType == DriveType.Network) continue;
            RemoveShortcut(Path.Combine(raw, link.File), targets, legacyServiceExe);
        }
    }
    /// <summary>
    /// Deletes the shortcut only when its content passes OwnsLink. A missing parent directory means
    /// there is nothing to do, and a false result from DeleteFileIfMatches raises IOException.
    /// </summary>
    private static void RemoveShortcut(string path, string[] targets, string? legacyServiceExe)
    {
        using var parent = UninstallDataFiles.PinExistingDirectory(Path.GetDirectoryName(path)!, true);
        if (parent is not null && !UninstallDataFiles.DeleteFileIfMatches(path,
                file => OwnsLink(file, targets, legacyServiceExe)))
            throw new IOException(StringTable.GetString375());
    }
    /// <summary>
    /// Parses a shell link file and reports whether it points at one of executables with the
    /// default arguments, or at the legacy service in one of two exact forms. Any structural
    /// inconsistency returns false instead of reading out of range. Files under 76 bytes or over
    /// 128 KiB are not read.
    /// </summary>
    internal static bool OwnsLink(Stream stream, string[] executables, string? legacyServiceExe = null)
    {
        if (stream.Length is < 76 or > 128 * 1024) return false;
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        // The first field must equal the header size 76, and the next 16 bytes must equal a fixed
        // identifier.
        if (ReadInt32(0) != 76 || new Guid(data.AsSpan(4, 16)) != new Guid(StringTable.GetString376())) return false;
        var flags = ReadInt32(20);
        // Bit 0x2 is required and the bits in 0x1300 are forbidden; failing either test means no
        // match.
        if ((flags & 0x00000002) == 0 || (flags & 0x00001300) != 0) return false;
        var start = 76;
        // With bit 0x1, a 2-byte length and that many bytes come before the location block, so a
        // length of 20 moves start from 76 to 98.
        if ((flags & 0x00000001) != 0)
        {
            if (start + 2 > data.Length) return false;
            start += 2 + ReadUInt16(start);
        }
        // The location block needs room for its 28-byte fixed part, and its own length must fit in
        // the file. Its header size must lie between 28 and that length, and its kind must be 1.
        if (start > data.Length - 28) return false;
        int length = ReadInt32(start), header = ReadInt32(start + 4), kind = ReadInt32(start + 8);
        if (length < 28 || length > data.Length - start || header < 28 || header > length || kind != 1) return false;
        // The path joins two strings whose offsets sit at 16 and 24 in the block, or at 28 and 32
        // for the wide forms.
        var reportedBase = ReadString(16, 28);
        var relative = ReadString(24, 32);
        if (reportedBase is null || relative is null) return false;
        var path = reportedBase + relative;
        // Arguments keep this default when the file has no argument section, which lets a link
        // without arguments still match.
        string? arguments = StringTable.GetString49();
        string? iconLocation = null;
        string? name = null;
        var position = start + length;
        // String sections follow in this fixed bit order. Each present one is a 16-bit character
        // count followed by the characters, two bytes each when bit 0x80 is set, so a count of 12
        // wide is 24 bytes. Sections for 0x8 and 0x10 are not kept, but they still advance
        // position.
        foreach (var mask in new[] { 0x00000004, 0x00000008, 0x00000010, 0x00000020, 0x00000040 })
        {
            if ((flags & mask) == 0) continue;
            if (position > data.Length - 2) return false;
            var count = ReadUInt16(position);
            var wide = (flags & 0x00000080) != 0;
            var bytes = count * (wide ? 2 : 1);
            position += 2;
            if (bytes > data.Length - position) return false;
            if (mask == 0x00000020)
                arguments = Decode(position, bytes, wide);
            if (mask == 0x00000040)
                iconLocation = Decode(position, bytes, wide);
            if (mask == 0x00000004)
                name = Decode(position, bytes, wide);
            position += bytes;
        }
        // A client executable matches only with the default arguments. The legacy forms are tried
        // only when legacyServiceExe is given.
        if (executables.Contains(path, Equal)) return arguments == StringTable.GetString49();
        if (legacyServiceExe is null) return false;
        if (Equal.Equals(path, legacyServiceExe))
            return arguments == StringTable.GetString377();
        // The second legacy form is a carrier under the Windows folder with fixed arguments and
        // name. It also needs a zero header field at offset 56 and the service executable as its
        // icon location.
        var serviceCarrier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            StringTable.GetString378());
        return Equal.Equals(path, serviceCarrier) &&
               arguments == StringTable.GetString379() &&
               name == StringTable.GetString229() &&
               ReadInt32(56) == 0 && Equal.Equals(iconLocation, legacyServiceExe);

        int ReadInt32(int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at, 4));
        int ReadUInt16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at, 2));
        // Reads an offset from the block; it is wide when the header size is at least 36 and the
        // wide offset field is nonzero. Returns the text up to a terminator found before the block
        // end. An offset outside header..length, or no terminator, gives null.
        string? ReadString(int ansiOffset, int wideOffset)
        {
            bool wide = header >= 36 && ReadInt32(start + wideOffset) != 0;
            int offset = ReadInt32(start + (wide ? wideOffset : ansiOffset));
            if (offset < header || offset >= length) return null;
            int end = offset;
            while (end <= length - (wide ? 2 : 1))
            {
                if (data[start + end] == 0 && (!wide || data[start + end + 1] == 0))
                    return Decode(start + offset, end - offset, wide);
                end += wide ? 2 : 1;
            }
            return null;
        }
        string? Decode(int offset, int bytes, bool wide)
        {
            if (wide) return Encoding.Unicode.GetString(data, offset, bytes);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try
            {
                // The exception fallback turns bytes that are invalid in the active code page into
                // null, which then fails every comparison.
                return Encoding.GetEncoding((int)GetACP(), EncoderFallback.ExceptionFallback,
                        DecoderFallback.ExceptionFallback)
                    .GetString(data, offset, bytes);
            }
            catch (DecoderFallbackException) { return null; }
        }
    }
    /// <summary>
    /// Reads a whole file through pinned directory and file handles. Returns null when either is
    /// missing, or the file is empty or larger than limit.
    /// </summary>
    private static byte[]? Evidence(string path, int limit)
    {
        using var directory = UninstallDataFiles.PinExistingDirectory(Path.GetDirectoryName(path)!, true);
        if (directory == null) return null;
        using var handle = UninstallDataFiles.PinExistingFile(path, true);
        if (handle == null) return null;
        using var file = new FileStream(handle, FileAccess.Read);
        if (file.Length <= 0 || file.Length > limit) return null;
        var data = new byte[file.Length]; file.ReadExactly(data); return data;
    }
    /// <summary>
    /// Removes the per-user root certificate entry named by receipt. The receipt must be a
    /// self-issued CA certificate with the expected subject, and the registry blob must encode
    /// those same bytes.
    /// </summary>
    private static void RemoveCertificate(ProfileHive user, string receipt)
    {
        var data = Evidence(receipt, 128 * 1024);
        if (data == null) return;
        X509Certificate2 certificate;
        // An unreadable receipt is left as it is, without error.
        try { certificate = X509CertificateLoader.LoadCertificate(data); } catch (System.Security.Cryptography.CryptographicException) { return; }
        using (certificate)
        {
            // RawData must equal the file bytes exactly, so a file whose bytes differ from the
            // certificate's encoding, even by trailing data, is rejected.
            if (certificate.Subject != StringTable.GetString380() || certificate.Subject != certificate.Issuer ||
                !certificate.RawData.AsSpan().SequenceEqual(data) ||
                !certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority) ||
                !certificate.Extensions.OfType<X509KeyUsageExtension>().Any(x => x.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign)))
                return;
            // The registry key is named after the certificate thumbprint, so only the entry for
            // this exact certificate is examined.
            var path = StringTable.GetString381() + certificate.Thumbprint;
            using (var key = user.Open(path, false))
            {
                var blob = key?.GetValue(StringTable.GetString382()) as byte[];
                // Blobs over 256 KiB, or ones that don't decode to the receipt bytes, are left.
                // The value is deleted only if it is unchanged on the writable key, and the key is
                // then pruned if empty.
                if (blob == null || blob.Length > 256 * 1024 || !MatchesCertificate(blob, data)) return;
                using var write = user.Open(path, true);
                if (write?.GetValue(StringTable.GetString382()) is byte[] current && current.AsSpan().SequenceEqual(blob))
                    write.DeleteValue(StringTable.GetString382(), false);
                Prune(user, path);
            }
        }
    }
    /// <summary>
    /// Returns true only when the certificate API can parse blob and the certificate bytes it
    /// yields equal receipt. The context is freed on every path after a successful parse.
    /// </summary>
    private static bool MatchesCertificate(byte[] blob, byte[] receipt)
    {
        if (!CertAddSerializedElementToStore(0, blob, blob.Length, 4, 0, 2, out _, out var context)) return false;
        try
        {
            // Reads only the fields that CertContext declares from the returned context; the
            // length is checked before any bytes are copied.
            var value = Marshal.PtrToStructure<CertContext>(context);
            if (value.Length != receipt.Length) return false;
            var data = new byte[value.Length]; Marshal.Copy(value.Data, data, 0, data.Length);
            return data.AsSpan().SequenceEqual(receipt);
        }
        finally { CertFreeCertificateContext(context); }
    }
    /// <summary>
    /// Proxy values as stored in the journal; a null member stands for a value that was absent.
    /// </summary>
    private sealed record ProxyState(int? Enabled, string? Server, string? Override, string? AutoConfigUrl, int? Flags);
    /// <summary>
    /// Journal content: the proxy state before the change and the state that was applied.
    /// </summary>
    private sealed record Lease(ProxyState Before, ProxyState Applied);
    /// <summary>
    /// Case-insensitive ordinal comparer used for paths, registry value names and stored commands.
    /// </summary>
    private static readonly StringComparer Equal = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Puts the user's proxy settings back from journal if the journal is well formed and the
    /// registry still shows the applied state. A missing journal does nothing; a journal that fails
    /// any check raises IOException.
    /// </summary>
    internal static void RestoreProxy(ProfileHive user, string journal)
    {
        var context = new ProxyRestoreContext { user = user };
        var data = Evidence(journal, 128 * 1024);
        if (data == null) return;
        var lease = JsonSerializer.Deserialize<Lease>(data);
        context.before = lease?.Before;
        context.applied = lease?.Applied;
        var before = context.before;
        var applied = context.applied;
        // The applied state must be enabled, with no auto-config URL, the before override or a
        // default, and flags absent or 3. Its server must be the prefix plus a port read from
        // index 10 and rebuilt for comparison, so 08080 parses to 8080 and then fails. Before
        // values must be in range, with strings of at most 32767 characters and no NUL.
        if (before is null ||
            applied is not { Enabled: 1, AutoConfigUrl: null, Server: not null } ||
            applied.Override != (before.Override ?? StringTable.GetString383()) ||
            applied.Flags is not (null or 3) ||
            !applied.Server.StartsWith(StringTable.GetString384(), StringComparison.Ordinal) ||
            !ushort.TryParse(applied.Server.AsSpan(10), out context.port) || context.port == 0 ||
            applied.Server != $"{StringTable.GetString384()}{context.port}" ||
            before.Enabled is not (null or 0 or 1) ||
            before.Flags is < 0 or > 15 ||
            new[] { before.Server, before.Override, before.AutoConfigUrl }
                .Any(x => x?.Length > 32767 || x?.Contains('\0') == true))
            throw new IOException(StringTable.GetString385());
        context.server = applied.Server;
        context.written = new Dictionary<string, object?>();
        // Makes up to three attempts. An operational failure on the first two waits 120 ms and
        // retries; any other exception, or a third failure, propagates. Each break ends the loop,
        // whether the values were restored or skipped.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using (var identity = user.Open(StringTable.GetString386(), false))
                {
                    // If the key is gone or no longer shows the applied state, the user's current
                    // settings are kept.
                    if (identity == null || !context.IsStateApplied(identity))
                        break;
                    // While anything listens on the proxy port on IPv4 loopback or a wildcard
                    // address, nothing is restored.
                    var active = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                    if (active.Any(context.MatchesLoopbackEndpoint))
                        break;
                    // The state is checked again on the writable handle before any value is
                    // written.
                    using var write = user.Open(StringTable.GetString386(), true);
                    if (write == null || !context.IsStateApplied(write))
                        break;
                    context.RestoreValues(write);
                    break;
                }
            }
            catch (Exception ex) when (attempt < 2 && MachineProfileUninstall.IsOperationalFailure(ex)) { Thread.Sleep(120); }
        }
    }

    /// <summary>
    /// Rewrites the binary connection settings blob. Returns old itself when it already matches the
    /// before state, null when it shows neither state, and otherwise a new blob with the before
    /// flags and strings.
    /// </summary>
    private static byte[] RestoreConnection(byte[] old, ProxyState applied, ProxyState before)
    {
        // The blob must be 24 bytes to 256 KiB and start with 70. It then holds a counter at
        // offset 4, flags at 8 and three length-prefixed strings from offset 12.
        if (old.Length is < 24 or > 256 * 1024 || BinaryPrimitives.ReadUInt32LittleEndian(old) != 70)
            throw new InvalidDataException(StringTable.GetString387());
        var flags = BinaryPrimitives.ReadInt32LittleEndian(old.AsSpan(8));
        const int direct = 1, proxy = 2, auto = 4;
        var position = 12;
        var values = new string[3];
        var ascii = new UTF8Encoding(false, true);
        for (var i = 0; i < values.Length; i++)
        {
            if (position > old.Length - 4) throw new InvalidDataException(StringTable.GetString388());
            var length = BinaryPrimitives.ReadInt32LittleEndian(old.AsSpan(position));
            position += 4;
            if (length < 0 || length > old.Length - position) throw new InvalidDataException(StringTable.GetString388());
            values[i] = ascii.GetString(old.AsSpan(position, length));
            position += length;
        }
        // Without recorded flags, the before flags are derived. Enabled 1 with no auto-config URL
        // gives proxy|direct = 3; Enabled 0 with a URL gives direct|auto = 5.
        var prior = before.Flags ?? ((before.Enabled == 1 ? proxy | direct : direct) | (before.AutoConfigUrl == null ? 0 : auto));
        if (flags == prior && Equal.Equals(values[0], before.Server ?? StringTable.GetString49()) && values[2] == (before.AutoConfigUrl ?? StringTable.GetString49()))
            return old;
        // Only a blob still showing exactly proxy|direct, the applied server and an empty third
        // string is rewritten.
        if (flags != (proxy | direct) || !Equal.Equals(values[0], applied.Server) || values[2].Length != 0) return null!;
        using var reconstructed = new MemoryStream();
        using (var writer = new BinaryWriter(reconstructed, ascii, true))
        {
            writer.Write(70);
            // The counter at offset 4 is written one higher than its old value.
            writer.Write(BinaryPrimitives.ReadInt32LittleEndian(old.AsSpan(4)) + 1);
            writer.Write(prior);
            // The middle string goes back to the before override only when it still equals the
            // applied override; a value the user changed is kept.
            foreach (var value in new[] { before.Server, values[1] == applied.Override ? before.Override : values[1], before.AutoConfigUrl })
            {
                var bytes = ascii.GetBytes(value ?? StringTable.GetString49()); writer.Write(bytes.Length); writer.Write(bytes);
            }
            // Everything after the three strings is copied unchanged.
            writer.Write(old.AsSpan(position));
            return reconstructed.ToArray();
        }
    }
    private sealed partial class ProxyRestoreContext
    {
        /// <summary>
        /// Port parsed in RestoreProxy and compared with listener ports.
        /// </summary>
        public ushort port;
        public string? server;
        /// <summary>
        /// Values this context has written so far, by name. They let IsStateApplied keep passing
        /// while the values are changed back one at a time.
        /// </summary>
        public Dictionary<string, object?> written = null!;
        public ProfileHive user = null!;
        public ProxyState? applied;
        public ProxyState? before;
        /// <summary>
        /// Matches a listener on the port that is bound to IPv4 loopback or to the IPv4 or IPv6
        /// wildcard address.
        /// </summary>
        internal bool MatchesLoopbackEndpoint(IPEndPoint e)
            => e.Port == port && (e.Address.Equals(IPAddress.Loopback) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any));
        /// <summary>
        /// True when the enable value is 1, the server value equals server and the auto-config
        /// value is absent. For each, the value this context wrote is accepted instead.
        /// </summary>
        internal bool IsStateApplied(RegistryKey key)
            => IsValueMatching(key, StringTable.GetString448(), 1) &&
               IsValueMatching(key, StringTable.GetString449(), server) &&
               IsValueMatching(key, StringTable.GetString450(), null);
        /// <summary>
        /// After WriteValue stores before.Server, the server no longer equals the applied one. It
        /// matches written, though, so the state still counts as applied.
        /// </summary>
        internal bool IsValueMatching(RegistryKey key, string name, object? appliedValue)
        {
            var current = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return object.Equals(current, appliedValue) || written.TryGetValue(name, out var value) && object.Equals(current, value);
        }
        /// <summary>
        /// Puts the values recorded before the app applied its proxy back, the connection blob
        /// first; a blob that no longer shows the applied state is left as the user has it.
        /// </summary>
        internal void RestoreValues(RegistryKey write)
        {
            var target = new WriteTarget { write = write };
            using (var connections = write.OpenSubKey("Connections", true))
            {
                // RestoreConnection returns null or the same array when no change is needed, so
                // only a new array is written back.
                if (connections?.GetValue("DefaultConnectionSettings") is byte[] old
                    && RestoreConnection(old, applied!, before!) is { } restored && !ReferenceEquals(restored, old))
                    connections.SetValue("DefaultConnectionSettings", restored, RegistryValueKind.Binary);
            }
            // Enable is written last, so the state check before each earlier write still sees the
            // applied enable value.
            WriteValue(StringTable.GetString449(), before!.Server, ref target);
            WriteValue("ProxyOverride", before.Override, ref target);
            WriteValue(StringTable.GetString450(), before.AutoConfigUrl, ref target);
            WriteValue(StringTable.GetString448(), before.Enabled, ref target);
        }
        /// <summary>
        /// Stops silently if the state no longer looks applied. A null value deletes, an int is
        /// stored as DWORD and anything else as a string. The value is then read back, and a
        /// mismatch throws.
        /// </summary>
        internal void WriteValue(string name, object? value, ref WriteTarget target)
        {
            if (!IsStateApplied(target.write)) return;
            if (value == null) target.write.DeleteValue(name, false);
            else target.write.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
            // Recording the value before the read-back lets the next IsStateApplied accept it.
            written[name] = value;
            if (!object.Equals(target.write.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), value))
                throw new IOException(StringTable.GetString457());
        }
    }
    /// <summary>
    /// Holds the writable key that RestoreValues passes by reference into each WriteValue call.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct WriteTarget { public RegistryKey write; }
    /// <summary>
    /// Mirrors the first three fields of the native certificate context: encoding type, a pointer
    /// to the encoded bytes and their length.
    /// </summary>
    private struct CertContext { public int Encoding; public IntPtr Data; public int Length; }
}
