/*
 * Moves the current user's shell and registry entries between client executables, retargeting them
 * from an old executable path to a new one or deleting them when the target is null.
 * UpdateForCurrentUser retargets entries from the per-user client to the machine client.
 * RestoreForCurrentUser points them back at an installed personal client, or removes them when
 * there is none. PurgeForCurrentUser removes entries for both locations and then deletes keys left
 * empty. UpdateExisting runs the run value, launch handler, two handlers and shortcuts in two
 * folders as separate TryUpdate steps, so one failure doesn't stop the rest and the result is
 * false. Every write goes through ReplaceExact, so a value is changed only while it still holds
 * exactly the expected string.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using StringTables;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

[SupportedOSPlatform("windows")]
internal static class MachineInstallEntries
{
    private const string Classes = @"Software\Classes\";
    private const string AdoptedLinks = @"Software\dordator\WindowsDesktop\AdoptedLinks";
    private const string PersonalUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{428DE927-0B7E-4C11-9301-8352371D3EF5}_is1";

    /// <summary>
    /// Does nothing unless the process runs from the machine client. Each compatible per-user
    /// executable path is retargeted with uninstall false, so shortcuts it moves get a marker.
    /// After that, if a personal client is still installed, the DWORD named by GetString307 under
    /// GetString50 is forced to 1.
    /// </summary>
    internal static void UpdateForCurrentUser()
    {
        if (!InstallationLayout.IsMachineClient(AppContext.BaseDirectory)) return;
        var target = ClientExecutable.InDirectory(InstallationLayout.MachineClientRoot);
        foreach (var old in ClientExecutable.CompatiblePaths(
            ClientExecutable.InDirectory(InstallationLayout.UserClientRoot)))
            UpdateExisting(Registry.CurrentUser, old, target, false);

        TryUpdate(() =>
        {
            if (InstalledPersonalClient(Registry.CurrentUser, InstallationLayout.UserClientRoot) is null)
                return;
            using var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString50(), true);
            // A missing value, or one stored as a non-integer kind, counts as unset and is
            // overwritten; a missing key makes both calls no-ops.
            if (key?.GetValue(StringTable.GetString307()) is not int current || current != 1)
                key?.SetValue(StringTable.GetString307(), 1, RegistryValueKind.DWord);
        });
    }

    /// <summary>
    /// Runs with uninstall true, so only shortcuts whose folder marker was recorded are touched.
    /// When no personal client is found, target is null and entries pointing at the machine client
    /// are deleted.
    /// </summary>
    internal static void RestoreForCurrentUser()
    {
        if (!InstallationLayout.IsMachineClient(AppContext.BaseDirectory)) return;
        var machine = ClientExecutable.InDirectory(InstallationLayout.MachineClientRoot);
        var target = InstalledPersonalClient(Registry.CurrentUser, InstallationLayout.UserClientRoot);
        UpdateExisting(Registry.CurrentUser, machine, target, true);
    }

    /// <summary>
    /// Returns true only if every step succeeded; the &amp;= chain keeps running the remaining
    /// steps after a failure.
    /// </summary>
    internal static bool PurgeForCurrentUser()
    {
        var removed = true;
        // keepShortcutMarkers is true because a folder's marker must survive the first old path so
        // later paths in either directory are still checked; the markers are cleared together just
        // below.
        foreach (var directory in new[]
        {
            InstallationLayout.MachineClientRoot,
            InstallationLayout.UserClientRoot,
        })
            foreach (var old in ClientExecutable.CompatiblePaths(
                ClientExecutable.InDirectory(directory)))
                removed &= UpdateExisting(Registry.CurrentUser, old, null, true, true);

        removed &= TryUpdate(() =>
        {
            using var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString39(), true);
            foreach (var name in new[] { StringTable.GetString228(), StringTable.GetString369() })
                ReplaceExact(key, name, StringTable.GetString70(), null);
        });

        // RemoveEmptyKey deletes a branch only if it now holds no values and no subkeys, so a key
        // still used by something else stays.
        foreach (var branch in new[] { StringTable.GetString39(), StringTable.GetString40(), StringTable.GetString41() })
        {
            var copy = branch;
            removed &= TryUpdate(() => RemoveEmptyKey(Registry.CurrentUser, copy));
        }

        // Tries each of the five child keys under each of the three handler keys, again deleting
        // only keys that are empty.
        foreach (var handler in new[]
        {
            StringTable.GetString42(),
            StringTable.GetString43(),
            StringTable.GetString44(),
        })
        {
            var value = handler;
            foreach (var child in new[]
            {
                StringTable.GetString45(),
                StringTable.GetString46(),
                StringTable.GetString47(),
                StringTable.GetString48(),
                StringTable.GetString49(),
            })
            {
                var relative = child;
                removed &= TryUpdate(() => RemoveEmptyKey(Registry.CurrentUser, StringTable.GetString58() + value + relative));
            }
        }

        return removed;
    }

    /// <summary>
    /// The read-only handle is disposed before deleting. DeleteSubKey with false does not throw
    /// when the key is already absent.
    /// </summary>
    private static void RemoveEmptyKey(RegistryKey user, string path)
    {
        using (var key = user.OpenSubKey(path))
        {
            if (key is null || key.ValueCount != 0 || key.SubKeyCount != 0) return;
        }
        user.DeleteSubKey(path, false);
    }

    /// <summary>
    /// Returns null unless the recorded location, read unexpanded and with any trailing separator
    /// trimmed, equals directory ignoring case, and the GetString52 file exists there. For example,
    /// a stored "C:\App\" matches a directory of "c:\app". The result is the first compatible
    /// executable path that exists, or null.
    /// </summary>
    internal static string? InstalledPersonalClient(RegistryKey user, string directory)
    {
        using var key = user.OpenSubKey(StringTable.GetString50());
        var location = key?.GetValue(
            StringTable.GetString51(),
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (string.IsNullOrEmpty(location) ||
            !string.Equals(Path.TrimEndingDirectorySeparator(location), directory, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(directory, StringTable.GetString52())))
            return null;
        return ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(directory))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// uninstall and keepShortcutMarkers only affect the shortcut steps; the registry steps always
    /// replace old with target.
    /// </summary>
    private static bool UpdateExisting(
        RegistryKey user, string old, string? target, bool uninstall, bool keepShortcutMarkers = false)
    {
        var updated = true;
        updated &= TryUpdate(() => UpdateRun(user, old, target));
        updated &= TryUpdate(() =>
        {
            // A missing key opens as null, and RetargetPublicLaunchHandler then returns on its
            // first check.
            using var launch = user.OpenSubKey(StringTable.GetString410(), true);
            RetargetPublicLaunchHandler(launch, old, target);
        });
        updated &= TryUpdate(() => UpdateHandler(user, StringTable.GetString43(), StringTable.GetString137(), old, target));
        updated &= TryUpdate(() => UpdateHandler(user, StringTable.GetString44(), StringTable.GetString140(), old, target));
        foreach (var special in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
            updated &= TryUpdate(() => UpdateShortcut(
                user,
                Environment.GetFolderPath(special),
                special.ToString(),
                old,
                target,
                uninstall,
                keepShortcutMarkers));
        return updated;
    }

    /// <summary>
    /// The run value changes only if it equals the quoted old path exactly; a null target deletes
    /// it.
    /// </summary>
    internal static void UpdateRun(RegistryKey user, string old, string? target)
    {
        using var key = user.OpenSubKey(StringTable.GetString53(), true);
        var command = Quote(old);
        ReplaceExact(key, StringTable.GetString54(), command, target is null ? null : Quote(target));
    }

    /// <summary>
    /// Acts only when the scheme key carries both identifying values with the expected text. A
    /// command that has a delegate value is left alone.
    /// </summary>
    internal static void RetargetPublicLaunchHandler(RegistryKey? scheme, string previous, string? executable)
    {
        if (!Matches(scheme, StringTable.GetString49(), StringTable.GetString55()) ||
            !Matches(scheme, StringTable.GetString56(), StringTable.GetString49()))
            return;
        using var target = scheme!.OpenSubKey(StringTable.GetString57(), true);
        // ReplaceExact performs the write inside this condition; when it returns false the command
        // was not ours and the identifying values are kept.
        if (target is null || HasDelegate(target) ||
            !ReplaceExact(target, StringTable.GetString49(), Quote(previous), executable is null ? null : Quote(executable)))
            return;
        // On removal, the two identifying values are cleared too, but only those still holding the
        // expected text.
        if (executable is null)
        {
            ReplaceExact(scheme, StringTable.GetString49(), StringTable.GetString55(), null);
            ReplaceExact(scheme, StringTable.GetString56(), StringTable.GetString49(), null);
        }
    }

    /// <summary>
    /// The icon and the identifying values are handled only after the command value matched the old
    /// executable with this argument. That keeps this code from editing a handler that points
    /// elsewhere.
    /// </summary>
    internal static void UpdateHandler(
        RegistryKey user, string name, string argument, string old, string? target)
    {
        // The command text is the quoted path followed by GetString72, the argument and
        // GetString73.
        string WithArgument(string file) => Quote(file) + StringTable.GetString72() + argument + StringTable.GetString73();
        using var root = user.OpenSubKey(StringTable.GetString58() + name, true);
        using var command = root?.OpenSubKey(StringTable.GetString57(), true);
        if (command is null || HasDelegate(command)) return;
        if (!ReplaceExact(command, StringTable.GetString49(), WithArgument(old), target is null ? null : WithArgument(target)))
            return;
        // root is not null here, because command was opened from it.
        using var icon = root!.OpenSubKey(StringTable.GetString59(), true);
        ReplaceExact(icon, StringTable.GetString49(), Quote(old) + StringTable.GetString60(), target is null ? null : Quote(target) + StringTable.GetString60());
        // Retargeting ends here; only removal clears the descriptive values.
        if (target is not null) return;
        if (name == StringTable.GetString43())
        {
            ReplaceExact(root, StringTable.GetString49(), StringTable.GetString61(), null);
            ReplaceExact(root, StringTable.GetString49(), StringTable.GetString62(), null);
            ReplaceExact(root, StringTable.GetString56(), StringTable.GetString49(), null);
            return;
        }
        // For the handlers other than GetString43, the handler's name value is also removed from
        // each of the four GetString69 keys, when it holds GetString49.
        ReplaceExact(root, StringTable.GetString49(), StringTable.GetString63(), null);
        ReplaceExact(root, StringTable.GetString49(), StringTable.GetString64(), null);
        foreach (var choice in new[] { StringTable.GetString65(), StringTable.GetString66(), StringTable.GetString67(), StringTable.GetString68() })
        {
            using var scheme = user.OpenSubKey(
                StringTable.GetString58() + choice + StringTable.GetString69(),
                true);
            ReplaceExact(scheme, name, StringTable.GetString49(), null);
        }
    }

    /// <summary>
    /// marker is the special folder's name. The install pass (uninstall false) records it under
    /// GetString39 when it moves a shortcut. The uninstall pass skips any folder without that
    /// marker, so it only touches shortcuts this code moved.
    /// </summary>
    internal static void UpdateShortcut(
        RegistryKey user,
        string directory,
        string marker,
        string old,
        string? target,
        bool uninstall,
        bool keepMarker = false)
    {
        // An unavailable special folder returns an empty path, so that folder is skipped.
        if (string.IsNullOrEmpty(directory)) return;
        // Only the uninstall pass needs the marker key, and it is opened writable so the marker
        // can be deleted afterwards.
        using var owned = uninstall ? user.OpenSubKey(StringTable.GetString39(), true) : null;
        if (uninstall && !Matches(owned, marker, StringTable.GetString70())) return;
        void Apply()
        {
            var shortcut = Path.Combine(directory, StringTable.GetString70());
            // A missing shortcut or a reparse point is left untouched.
            if (!File.Exists(shortcut) ||
                (File.GetAttributes(shortcut) & FileAttributes.ReparsePoint) != 0)
                return;
            var type = Type.GetTypeFromProgID(StringTable.GetString74(), true)!;
            var shell = Activator.CreateInstance(type)!;
            try
            {
                var link = InvokeDynamic(shell, StringTable.GetString75(), shortcut);
                try
                {
                    // Only a shortcut whose GetString76 equals old ignoring case and whose
                    // GetString77 is empty is changed or deleted.
                    if (!EqualsPath(ReadDynamicString(link, StringTable.GetString76()), old) ||
                        ReadDynamicString(link, StringTable.GetString77()).Length != 0)
                        return;
                    if (target is null)
                    {
                        File.Delete(shortcut);
                        return;
                    }
                    if (!uninstall)
                    {
                        // The marker is written before the shortcut is saved, so a later uninstall
                        // pass still reaches this folder even if saving fails.
                        using var created = user.CreateSubKey(StringTable.GetString39());
                        created.SetValue(
                            marker,
                            StringTable.GetString70(),
                            RegistryValueKind.String);
                    }
                    WriteDynamicString(link, StringTable.GetString76(), target);
                    // GetString78 and GetString79 are moved only while they still match the old
                    // directory, or old plus GetString60; custom values stay.
                    if (EqualsPath(ReadDynamicString(link, StringTable.GetString78()), Path.GetDirectoryName(old)!))
                        WriteDynamicString(link, StringTable.GetString78(), Path.GetDirectoryName(target)!);
                    if (EqualsPath(ReadDynamicString(link, StringTable.GetString79()), old + StringTable.GetString60()))
                        WriteDynamicString(link, StringTable.GetString79(), target + StringTable.GetString60());
                    InvokeDynamic(link, StringTable.GetString80());
                }
                finally { Marshal.FinalReleaseComObject(link); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        Apply();
        // The marker is removed even when Apply found nothing to change, unless the caller asked
        // to keep it.
        if (uninstall && !keepMarker)
        {
            if (owned is null) return;
            owned.DeleteValue(marker, false);
        }
    }

    /// <summary>
    /// Builds a late-bound call site, as a dynamic call would, to invoke a COM member by name with
    /// one string argument. Binding failures throw RuntimeBinderException, which TryUpdate catches.
    /// </summary>
    private static object InvokeDynamic(object target, string name, string argument)
    {
        var site = CallSite<Func<CallSite, object, string, object>>.Create(Binder.InvokeMember(
            CSharpBinderFlags.None,
            name,
            null,
            typeof(MachineInstallEntries),
            new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
            }));
        return site.Target(site, target, argument);
    }

    private static void InvokeDynamic(object target, string name)
    {
        var site = CallSite<Action<CallSite, object>>.Create(Binder.InvokeMember(
            CSharpBinderFlags.ResultDiscarded,
            name,
            null,
            typeof(MachineInstallEntries),
            new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        site.Target(site, target);
    }

    /// <summary>
    /// Reads a member by name, then explicitly converts the result to string through a second call
    /// site.
    /// </summary>
    private static string ReadDynamicString(object target, string name)
    {
        var read = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(
            CSharpBinderFlags.None,
            name,
            typeof(MachineInstallEntries),
            new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        var convert = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(
            CSharpBinderFlags.ConvertExplicit,
            typeof(string),
            typeof(MachineInstallEntries)));
        return convert.Target(convert, read.Target(read, target));
    }

    private static void WriteDynamicString(object target, string name, string value)
    {
        var site = CallSite<Func<CallSite, object, string, object>>.Create(Binder.SetMember(
            CSharpBinderFlags.None,
            name,
            typeof(MachineInstallEntries),
            new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
            }));
        site.Target(site, target, value);
    }

    /// <summary>
    /// Wraps the path in GetString33 on both sides, the form the registry values are compared
    /// against.
    /// </summary>
    private static string Quote(string path) => StringTable.GetString33() + path + StringTable.GetString33();

    /// <summary>
    /// The value name is compared ignoring case.
    /// </summary>
    private static bool HasDelegate(RegistryKey key) =>
        key.GetValueNames().Contains(StringTable.GetString71(), StringComparer.OrdinalIgnoreCase);

    private static bool EqualsPath(string value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a plain string kind, so an expandable value with the same text does not match. The
    /// raw, unexpanded text is compared ignoring case. A null key or a missing value gives false.
    /// </summary>
    private static bool Matches(RegistryKey? key, string name, string expected)
    {
        if (key?.GetValue(
                name,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string value ||
            key.GetValueKind(name) != RegistryValueKind.String ||
            !EqualsPath(value, expected))
            return false;
        return true;
    }

    /// <summary>
    /// Returns whether the value matched and was changed; callers use this to decide whether to go
    /// on. A null replacement deletes the value instead of writing it.
    /// </summary>
    private static bool ReplaceExact(RegistryKey? key, string name, string expected, string? replacement)
    {
        if (!Matches(key, name, expected)) return false;
        if (replacement is null) key!.DeleteValue(name, false);
        else key!.SetValue(name, replacement, RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// Only the listed exception kinds are turned into false; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool TryUpdate(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or
            COMException or InvalidOperationException or ArgumentException or
            System.Reflection.TargetInvocationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
    }
}
