/*
 * Removes the client's per-user traces at uninstall: it restores the system proxy, removes the
 * certificate, unregisters notifications, deletes startup and shell registrations, and deletes
 * data directories. Each failed step sets a bit in Failure, and the combined value becomes the
 * process exit code. Run picks the per-user path (RunStepsAsync over the legacy data directory) or
 * the desktop purge (PurgeDesktopDataAsync) from the single argument, after an identity check and
 * a per-user named mutex. Files tied to a failed step are passed to the deletion as preserved
 * paths. Registry entries are deleted only when their values match this product's executables.
 */
namespace Dordator.Client.Runtime;

using System.Security.Principal;
using System.Text.Json;
using Dordator.Shared;

internal static class CurrentUserUninstallCleanup
{
    internal const string Argument = "--uninstall-user-data";
    internal const string MachineArgument = "--purge-desktop-user-data";
    internal const string InteractiveMachineArgument = "--purge-desktop-user-data-interactive";

    /// <summary>
    /// True only when exactly one argument is given and it equals one of three values from baa.dli;
    /// any extra argument makes it false.
    /// </summary>
    internal static bool IsRequested(IReadOnlyList<string> arguments) =>
        arguments.Count == 1
        && (arguments[0] == baa.dli.aDc() || arguments[0] == baa.dli.aDD() || arguments[0] == baa.dli.aDd());

    /// <summary>
    /// Run blocks on async steps with GetResult, so it runs on a thread-pool thread and the caller
    /// gets a Task to await.
    /// </summary>
    internal static Task<int> RunAsync(string argument) => Task.Run(() => Run(argument));

    private static int Run(string argument)
    {
        // Either of these two values selects the desktop purge, and the second one also makes the
        // purge interactive.
        var privileged = argument == baa.dli.aDD() || argument == baa.dli.aDd();
        if (privileged)
        {
            // The desktop purge returns Identity unless it runs from a machine-wide client as a
            // desktop user. The per-user mode returns 0 without changing anything when the
            // standalone TUN layout is in use.
            if (!InstallationLayout.IsMachineClient(AppContext.BaseDirectory)
                || !OrdinaryUserStartup.IsDesktopUser())
                return (int)Failure.Identity;
        }
        else if (InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory))
            return 0;
        // A null SID or a token that is not an ordinary user of the same SID returns Identity
        // before any change is made.
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User;
        if (user is null || !OrdinaryUserStartup.IsOrdinarySameUser(identity.AccessToken, user))
            return (int)Failure.Identity;
        // The mutex name is a fixed prefix plus the SID, so two cleanups for the same user exclude
        // each other while different users do not. WaitOne(0) never blocks, and an abandoned mutex
        // still passes ownership to this thread. A mutex held elsewhere returns Running.
        using var mutex = new Mutex(false, baa.dli.aDE() + user.Value);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) return (int)Failure.Running;
        try
        {
            if (privileged)
                return (int)PurgeDesktopDataAsync(argument == baa.dli.aDd()).GetAwaiter().GetResult();
            var root = InstallationLayout.LegacyUserDataDirectory;
            var failure = RunStepsAsync(root,
                () => new SystemProxyManager(root).Restore(),
                async () => { await using var manager = new RewriteManager(root); await manager.RemoveCertificateAsync(); },
                async () => { await using var platform = new WindowsScriptNotificationPlatform(root); await platform.InitializeAsync(false); await platform.UnregisterPermanentlyAsync(); RemoveNotificationPathMap(); },
                RemoveStartup, RemoveAssociations).GetAwaiter().GetResult();
            // A second directory, whose path extends root, gets its own certificate removal and
            // deletion.
            var delivery = root + baa.dli.aAH();
            if (Directory.Exists(delivery))
            {
                try { RemoveRepairedCertificateAsync(delivery).GetAwaiter().GetResult(); }
                catch { failure |= Failure.Certificate; }
                // This checks the combined flags, so if the earlier certificate step failed (bit
                // 2), one path is kept even when this removal succeeded.
                var preserve = failure.HasFlag(Failure.Certificate) ? [baa.dli.aDe()] : Array.Empty<string>();
                if (!DeleteUserData(delivery, preserve)) failure |= Failure.Data;
            }
            // Example: proxy and data failures give 1 | 16 = 17, while 0 means every step
            // succeeded.
            return (int)failure;
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Walks every data directory under LocalApplicationData to restore the proxy and remove the
    /// certificate. It then unregisters notifications, clears registry entries and deletes profile
    /// data while keeping the files of failed steps. Every exception is turned into a flag, so the
    /// method returns a Failure value rather than throwing.
    /// </summary>
    private static async Task<Failure> PurgeDesktopDataAsync(bool interactive)
    {
        var failure = Failure.None;
        var privateFiles = new List<string>();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = UninstallDataFiles.DataDirectories(local);
        foreach (var root in roots)
        {
            try
            {
                // The proxy is restored only when both the directory and the file can be pinned. A
                // null pin counts as nothing to restore, not as a failure. The file handle is
                // disposed before RestoreForUninstall runs, so it is not held open during the
                // restore.
                using var directory = UninstallDataFiles.PinExistingDirectory(root, writable: true);
                if (directory is not null)
                {
                    var lifecyclePath = Path.Combine(root, baa.dli.aOe());
                    NodeDetectionCore.RejectReparseAncestors(lifecyclePath);
                    using var lifecycle = UninstallDataFiles.PinExistingFile(lifecyclePath, writable: true);
                    if (lifecycle is not null)
                    {
                        lifecycle.Dispose();
                        new SystemProxyManager(root).RestoreForUninstall();
                    }
                }
            }
            catch
            {
                // Both proxy files of this root are kept from deletion. The backup offer is shown
                // at most once, for the first failing root, because interactive is cleared
                // afterwards.
                failure |= Failure.Proxy;
                privateFiles.Add(Path.Combine(root, baa.dli.aOe()));
                privateFiles.Add(Path.Combine(root, baa.dli.axj()));
                if (interactive)
                {
                    try { OfferProxyBackup(root); }
                    catch { }
                    interactive = false;
                }
            }
            try
            {
                // The certificate is attempted for every root regardless of the proxy outcome, and
                // a failure keeps two files under a subfolder.
                await using var manager = new RewriteManager(root);
                await manager.RemoveCertificateForUninstallAsync();
            }
            catch
            {
                failure |= Failure.Certificate;
                privateFiles.Add(Path.Combine(root, baa.dli.aEU(), baa.dli.aMQ()));
                privateFiles.Add(Path.Combine(root, baa.dli.aEU(), baa.dli.aMq()));
            }
        }
        // Collects the compatible paths of both the running client and the user client; this list
        // is how product registrations are told apart from foreign ones.
        var client = ClientExecutable.InDirectory(AppContext.BaseDirectory);
        var executables = ClientExecutable.CompatiblePaths(client)
            .Concat(ClientExecutable.CompatiblePaths(ClientExecutable.InDirectory(
                InstallationLayout.UserClientRoot)))
            .ToArray();
        try
        {
            // Unregisters only if a running-client path holds a notification ID that no
            // non-product app shares, and waits at most 5 seconds. On a timeout or fault, the
            // continuation observes the task's exception, and the rethrow sets Notifications.
            if (ClientExecutable.CompatiblePaths(client)
                .Any(path => HasNotificationIdentity(path, executables)))
            {
                var repair = Task.Run(async () =>
                {
                    await using var platform = new WindowsScriptNotificationPlatform(roots[0]);
                    await platform.InitializeAsync(false);
                    await platform.UnregisterPermanentlyAsync();
                });
                try { await repair.WaitAsync(TimeSpan.FromSeconds(5)); }
                catch { _ = repair.ContinueWith(static done => done.Exception,
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted
                    | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    throw; }
            }
        }
        catch { failure |= Failure.Notifications; }
        // Each executable is handled separately, so one failure does not stop the rest.
        foreach (var executable in executables)
        {
            try { RemoveNotificationPathMap(executable, executables); }
            catch { failure |= Failure.Notifications; }
        }
        try
        {
            // Logon registration and the recovery value are cleared only when every proxy restore
            // succeeded. The value is deleted only if its unexpanded command belongs to a product
            // executable. The machine entries purge runs either way.
            if (!failure.HasFlag(Failure.Proxy))
            {
                SystemProxyManager.SetLogonRegistration(false);
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    baa.dli.aaa(), writable: true);
                if (key?.GetValue(baa.dli.aOm(), null,
                    Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is string value
                    && executables.Any(path => SystemProxyManager.OwnsRecoveryCommand(value, path,
                        SystemProxyManager.LongExecutable, SystemProxyManager.ShortExecutable)))
                    key.DeleteValue(baa.dli.aOm(), false);
            }
            if (!MachineInstallEntries.PurgeForCurrentUser()) failure |= Failure.Integration;
        }
        catch { failure |= Failure.Integration; }
        if (!UninstallDataFiles.DeleteProfileData(local, privateFiles)) failure |= Failure.Data;
        return failure;
    }

    /// <summary>
    /// WPF MessageBox and SaveFileDialog need an STA thread, so they run on a dedicated one. Join
    /// blocks until the user is done, and every error inside ends quietly.
    /// </summary>
    private static void OfferProxyBackup(string root)
    {
        var thread = new Thread(() =>
        {
            try
            {
                using var directory = UninstallDataFiles.PinExistingDirectory(root, writable: true);
                if (directory is null) return;
                using var file = UninstallDataFiles.PinExistingFile(
                    Path.Combine(root, baa.dli.aOe()), writable: true);
                if (file is null) return;
                using var stream = new FileStream(file, FileAccess.Read);
                // Only files of 1 byte up to 131072 bytes (128 KiB) are parsed.
                if (stream.Length <= 0 || stream.Length > 128 * 1024) return;
                using var document = JsonDocument.Parse(stream);
                if (!document.RootElement.TryGetProperty(baa.dli.axI(), out var element)) return;
                var state = JsonSerializer.Deserialize<SystemProxyManager.ProxyState>(element.GetRawText());
                // No is the default answer, and only an explicit Yes leads to the save dialog.
                if (state is null || System.Windows.MessageBox.Show(
                        baa.dli.axi(), baa.dli.r(), System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information,
                        System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = baa.dli.axJ(),
                    DefaultExt = baa.dli.rf(),
                    Filter = baa.dli.UP()
                };
                if (dialog.ShowDialog() == true)
                    File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(state,
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    /// <summary>
    /// The key name uses the executable path with backslashes turned into dots, so C:\App\x.exe
    /// becomes C:.App.x.exe. The result is true when the value parses as a GUID and no foreign app
    /// holds the same GUID.
    /// </summary>
    private static bool HasNotificationIdentity(string executable,
        IReadOnlyCollection<string> productExecutables)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            baa.dli.aDF() + executable.Replace('\\', '.'));
        return key?.GetValue(baa.dli.aDf()) is string raw && Guid.TryParse(raw, out var id)
            && !HasForeignNotificationOwner(id, productExecutables);
    }

    /// <summary>
    /// Runs the steps in a fixed order and ORs one bit per failure. Preserved paths here are
    /// relative to root, unlike the full paths used by the desktop purge. Startup and association
    /// failures both map to Integration.
    /// </summary>
    internal static async Task<Failure> RunStepsAsync(string root, Action restoreProxy,
        Func<Task> removeCertificate, Func<Task> removeNotifications,
        Action removeStartup, Action removeAssociations)
    {
        var failure = Failure.None;
        var privateFiles = new List<string>();
        try { restoreProxy(); }
        catch { failure |= Failure.Proxy; privateFiles.AddRange([baa.dli.aOe(), baa.dli.axj()]); }
        try { await removeCertificate(); }
        catch { failure |= Failure.Certificate; privateFiles.Add(Path.Combine(baa.dli.aEU(), baa.dli.aMQ())); }
        // Waits at most 2 seconds. A timed-out task keeps running in the background while the
        // later steps proceed, and its eventual exception is observed by the continuation.
        var notifications = Task.Run(removeNotifications);
        try { await notifications.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch { failure |= Failure.Notifications; _ = notifications.ContinueWith(static done => done.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted
            | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default); }
        try { removeStartup(); } catch { failure |= Failure.Integration; }
        try { removeAssociations(); } catch { failure |= Failure.Integration; }
        if (!DeleteUserData(root, privateFiles)) failure |= Failure.Data;
        return failure;
    }

    private static async Task RemoveRepairedCertificateAsync(string root)
    {
        await using var manager = new RewriteManager(root);
        await manager.RemoveCertificateAsync();
    }

    internal static bool DeleteUserData(string root, IReadOnlyCollection<string> preserveRelativePaths) =>
        UninstallDataFiles.DeleteTree(root, preserveRelativePaths);

    /// <summary>
    /// Passes no product list, so the GUID key of the running process's paths is deleted without a
    /// foreign-owner check.
    /// </summary>
    private static void RemoveNotificationPathMap()
    {
        foreach (var executable in ClientExecutable.CompatiblePaths(Environment.ProcessPath))
            RemoveNotificationPathMap(executable);
    }

    /// <summary>
    /// Deletes the GUID's key unless another app shares it, then removes the GUID value. The
    /// per-executable key is deleted only when nothing is left in it, and the using block closes it
    /// before DeleteSubKey.
    /// </summary>
    private static void RemoveNotificationPathMap(
        string executable,
        IReadOnlyCollection<string>? productExecutables = null)
    {
        var appKey = baa.dli.aDF() + executable.Replace('\\', '.');
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(appKey, writable: true))
        {
            if (key is null) return;
            if (key.GetValue(baa.dli.aDf()) is string raw && Guid.TryParse(raw, out var id))
            {
                if (productExecutables is null || !HasForeignNotificationOwner(id, productExecutables))
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                    baa.dli.aDG() + id.ToString(baa.dli.aDg()), throwOnMissingSubKey: false);
            }
            key.DeleteValue(baa.dli.aDf(), false);
            if (key.ValueCount != 0 || key.SubKeyCount != 0) return;
        }
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(appKey, false);
    }

    /// <summary>
    /// Scans the app subkeys and skips those whose names match product executables in dotted form,
    /// ignoring case. Any other subkey with the same GUID counts as a foreign owner. A missing
    /// parent key means there is none.
    /// </summary>
    private static bool HasForeignNotificationOwner(Guid appId,
        IReadOnlyCollection<string> productExecutables)
    {
        using var apps = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baa.dli.aDH());
        if (apps is null) return false;
        var products = productExecutables.Select(path => path.Replace('\\', '.'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var product in apps.GetSubKeyNames())
        {
            if (products.Contains(product)) continue;
            using var process = apps.OpenSubKey(product);
            if (process?.GetValue(baa.dli.aDf()) is string raw && Guid.TryParse(raw, out var id)
                && id == appId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Deletes the value only if its unexpanded command belongs to the current process path. The
    /// finally block clears logon registration even when the registry access throws, and the
    /// exception still reaches RunStepsAsync as Integration.
    /// </summary>
    private static void RemoveStartup()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                baa.dli.aaa(), true);
            if (key?.GetValue(baa.dli.aaB(), null,
                Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is string command
                && AutoStart.OwnsCommand(command, Environment.ProcessPath))
                key.DeleteValue(baa.dli.aaB(), false);
        }
        finally { SystemProxyManager.SetLogonRegistration(false); }
    }

    private static void RemoveAssociations()
    {
        foreach (var executable in ClientExecutable.CompatiblePaths(Environment.ProcessPath))
            RemoveAssociations(executable);
    }

    /// <summary>
    /// Owned compares a handler's command with the one built from executable. Only then are values
    /// deleted, and only those that equal the expected text, ignoring case. Keys left with no
    /// values or subkeys are then removed.
    /// </summary>
    internal static void RemoveAssociations(string executable,
        bool scheme = true, bool profile = true)
    {
        string Command(string argument) => baa.dli.aac() + executable + baa.dli.aDl() + argument + baa.dli.aDM();
        bool Owned(string name, string argument)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                baa.dli.aDj() + name + baa.dli.aDm());
            return key?.GetValue(baa.dli.x()) is string actual
                && string.Equals(actual, Command(argument), StringComparison.OrdinalIgnoreCase);
        }
        void Exact(string path, string name, string expected)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
            if (key?.GetValue(name) is string actual
                && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                key.DeleteValue(name, false);
        }
        void Empty(string path)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path))
            {
                // The pattern also rejects a null key, so a missing key returns early. The key is
                // closed before it is deleted.
                if (key is not { ValueCount: 0, SubKeyCount: 0 }) return;
            }
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(path, false);
        }
        void Handler(string name, string argument, string description, bool protocol)
        {
            if (!Owned(name, argument)) return;
            var classKey = baa.dli.aDj() + name;
            Exact(classKey + baa.dli.aDm(), baa.dli.x(), Command(argument));
            Exact(classKey + baa.dli.aDN(), baa.dli.x(), baa.dli.aac() + executable + baa.dli.aDn());
            Exact(classKey, baa.dli.x(), description);
            // Both candidate values are tried against the same value name, and only the one that
            // matches exactly is deleted.
            Exact(classKey, baa.dli.x(), protocol ? baa.dli.aDo() : baa.dli.aDO());
            if (protocol) Exact(classKey, baa.dli.aDP(), baa.dli.x());
            string[] suffixes = [baa.dli.aDm(), baa.dli.aDp(), baa.dli.aDQ(), baa.dli.aDN(), baa.dli.x()];
            foreach (var suffix in suffixes) Empty(classKey + suffix);
        }
        // Profile entries are cleared while the handler is still owned. Running Handler first
        // would remove the command that Owned checks, and the profile cleanup would then be
        // skipped.
        if (profile && Owned(baa.dli.aDh(), baa.dli.aDI()))
        {
            foreach (var profileName in new[] { baa.dli.act(), baa.dli.aDi(), baa.dli.rf(), baa.dli.aDJ() })
            {
                var path = baa.dli.aDj() + profileName + baa.dli.aDK();
                Exact(path, baa.dli.aDh(), baa.dli.x());
                Empty(path);
            }
        }
        if (profile)
            Handler(baa.dli.aDh(), baa.dli.aDI(), baa.dli.aDk(), false);
        if (scheme)
            Handler(baa.dli.aAv(), baa.dli.aAz(), baa.dli.aDL(), true);
    }

    /// <summary>
    /// Each flag is a distinct power of two, so any combination decodes uniquely. Run returns
    /// Identity and Running alone, before any step runs.
    /// </summary>
    [Flags]
    internal enum Failure
    {
        None = 0,
        Proxy = 1,
        Certificate = 2,
        Notifications = 4,
        Integration = 8,
        Data = 16,
        Identity = 32,
        Running = 64,
    }
}
