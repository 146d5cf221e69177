/*
 * Adds or removes a per-user Start menu shortcut to the client executable, but only for a
 * machine-wide client run by a desktop user. Run does the gate checks and may hand off to
 * uninstall cleanup. It then runs a worker task that purges per-user entries when removing, and
 * always updates the shortcut, waiting at most five seconds. SetPrivateStartMenu only changes an
 * existing shortcut whose target is the executable and whose arguments are empty. New shortcuts
 * are saved under a temporary name through a late-bound COM shell object, then moved into place.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using StringTables;
using Dordator.Client.Runtime;
using Dordator.Shared;

namespace Dordator.Control;

static class PrivateStartMenu
{
    /// <summary>
    /// Returns 0 on success and 2 on a failed check, an exception or a timeout, while a non-null
    /// cleanup result is returned unchanged. Only the one table string selects install, and any
    /// other argument removes.
    /// </summary>
    internal static int Run(string argument)
    {
        var install = false;
        int rc;
        try
        {
            if (!InstallationLayout.IsMachineClient(AppContext.BaseDirectory))
                return 2;

            var machineRc = OrdinaryUserStartup.RunUninstallCleanupForDesktop(argument);
            if (machineRc != null)
                return machineRc.Value;

            if (!OrdinaryUserStartup.IsDesktopUser()) return 2;
            install = argument == StringTable.GetString330();
            // The finally runs the shortcut update even when purging throws, and that fault
            // reaches Wait as an exception, giving 2. If Wait times out, it yields 2 while the
            // task keeps running.
            rc = Task.Run(() =>
            {
                try
                {
                    if (!install)
                        MachineInstallEntries.PurgeForCurrentUser();
                }
                finally
                {
                    SetPrivateStartMenu(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                        ClientExecutable.InDirectory(AppContext.BaseDirectory), install);
                }
            }).Wait(TimeSpan.FromSeconds(5)) ? 0 : 2;
        }
        catch (Exception)
        {
            rc = 2;
        }
        return rc;
    }

    /// <summary>
    /// Creates the shell object from its ProgID, throwing if that is unregistered, and has it
    /// return a shortcut object for path. Both COM wrappers are released in reverse order, even
    /// when visit throws.
    /// </summary>
    static void WithShortcut(string path, Action<object> visit)
    {
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID(StringTable.GetString74(), true));
        try
        {
            var link = InvokeMethod(shell, StringTable.GetString75(), path);
            try
            {
                visit(link);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    internal static void SetPrivateStartMenu(string programs, string executable, bool install)
    {
        if (!Path.IsPathFullyQualified(programs))
            throw new DirectoryNotFoundException();
        var shortcut = Path.Combine(programs, StringTable.GetString331());
        if (Path.Exists(shortcut))
        {
            // Path.Exists also matches directories, so directories and reparse points are refused
            // before the file is inspected or deleted.
            if ((File.GetAttributes(shortcut) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException(StringTable.GetString332());
            var ours = false;
            WithShortcut(shortcut, link =>
            {
                // The shortcut counts as ours only if its target equals the executable, ignoring
                // case, and its arguments string is empty.
                ours = string.Equals((string)GetProperty(link, StringTable.GetString76()), executable,
                           StringComparison.OrdinalIgnoreCase)
                       && ((string)GetProperty(link, StringTable.GetString77())).Length == 0;
            });
            if (!ours)
                throw new IOException(StringTable.GetString333());
            // Installing over a matching shortcut changes nothing, and removing deletes it.
            if (!install)
                File.Delete(shortcut);
            return;
        }
        if (!install)
            return;

        Directory.CreateDirectory(programs);
        // A fresh GUID in the temporary name keeps concurrent runs from writing the same file.
        var temporary = Path.Combine(programs,
            StringTable.GetString334() + Guid.NewGuid().ToString(StringTable.GetString132()) + StringTable.GetString335());
        try
        {
            WithShortcut(temporary, link =>
            {
                SetProperty(link, StringTable.GetString76(), executable);
                SetProperty(link, StringTable.GetString78(), Path.GetDirectoryName(executable));
                InvokeMethod(link, StringTable.GetString80());
            });
            // Passing false makes the move fail if a shortcut appeared meanwhile, so an existing
            // file is never replaced.
            File.Move(temporary, shortcut, false);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and File.Delete does
            // nothing, so this only cleans up after a failure.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// These helpers call members by name through reflection, so no interop types for the shell
    /// objects are needed.
    /// </summary>
    static object GetProperty(object target, string name) =>
        target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);

    static void SetProperty(object target, string name, object value) =>
        target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });

    static object InvokeMethod(object target, string name, params object[] arguments) =>
        target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);
}
