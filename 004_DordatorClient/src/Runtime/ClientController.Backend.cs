using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Client.Storage;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task InitializeBackendAsync(CancellationToken ct)
    {
        // Initialization runs at most once; a backend already present means it has succeeded
        // before.
        if (backend is not null) return;
        var configuration = Path.Combine(AppContext.BaseDirectory, ClientChannelPolicy.ClientConfigurationFileName);
        if (!File.Exists(configuration))
        {
            Set(Snapshot with { Notice = L.T(StringKey.ConfigurationUnavailable), RegistrationEnabled = false, SupportEnabled = false }, false);
            return;
        }
        try
        {
            // The configuration file is capped at 64 KiB (65,536 bytes) before reading, which
            // bounds the text handed to the deserializer.
            const long maximumConfigurationBytes = 64 * 1024;
            if (new FileInfo(configuration).Length > maximumConfigurationBytes)
                throw new InvalidDataException(L.T(StringKey.ConfigurationTooLarge));
            var raw = await File.ReadAllTextAsync(configuration, ct);
            var parsed = JsonSerializer.Deserialize<WindowsServiceConfiguration>(raw,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException(L.T(StringKey.ConfigurationInvalid));
            if (string.IsNullOrWhiteSpace(parsed.Scope) || parsed.Scope.Length > 256 ||
                parsed.DiscoverySources is null)
                throw new InvalidDataException(L.T(StringKey.ConfigurationInvalid));
            var assembly = typeof(ClientController).Assembly;
            // Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3".
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                .Split('+', StringSplitOptions.None)[0] ?? "0.0.0";
            var build = (assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0.0.0.0")
                .Split('.', StringSplitOptions.None).Last();
            var identity = new ClientIdentity(parsed.Product, parsed.ApplicationId, version, build);
            identity.Validate();
            var urls = parsed.DiscoverySources
                .Select(value => Protocol.HttpsUri(value)).ToArray();
            backendDiscovery = new DiscoveryOptions(urls, identity, ClientChannelPolicy.Family.Main);
            // The scope combines product, application id and configured scope with '/' as the
            // separator.
            backendScope = identity.Product + '/' + identity.ApplicationId + '/' + parsed.Scope;
            backendCredentials = new RepairingCredentialStore(Path.Combine(directory, "member-accounts.json"));
            var resolver = CreateSiteResolver();
            try
            {
                var selected = await resolver.ResolveAsync(true, ct);
                var remembered = selected.Gateways;
                backend = PublicManagedClient(remembered, identity, true);
                managedResolution = selected;
                // A guest has no remembered session to restore.
                if (!Snapshot.IsGuest) await RestoreRememberedSessionAsync(backend, ct);
                await LoadStartupConfigurationAsync(backend, selected, ct);
                EnsureManagedRefreshScheduled();
            }
            finally { resolver.Dispose(); }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it does not reset the backend or show the unreachable
            // notice.
            throw;
        }
        catch (Exception exception)
        {
            // The storage warning is read before the reset below and put back afterwards, so a
            // failed start does not lose it.
            var optionsBeforeFailure = Snapshot.AuthenticationStorageWarning;
            CancelManagedRefresh();
            // Any partial backend, session and site data is torn down, leaving the next attempt to
            // start from a null backend.
            backend?.Dispose();
            backend = null;
            accountSession = null;
            CurrentAccountScope = null;
            officialWebsite = null;
            ClearAccountDisplay(Snapshot.IsGuest);
            Set(Snapshot with
            {
                Notice = exception is BackendException ? exception.Message : L.T(StringKey.BackendUnreachable),
                LocalNoticeKey = (exception as ILocalizedError)?.LocalMessageKey,
                RegistrationEnabled = false,
                SupportEnabled = false,
                OfficialWebsiteUrl = null,
                CommunityUrl = null,
                AuthenticationOptions = null,
                AuthenticationStorageWarning = optionsBeforeFailure
            }, false);
        }
    }

    private async Task WarmFolderSyncStateAsync(CancellationToken ct)
    {
        // No sync work is needed when no folder is configured and no publication file exists; the
        // state is then marked as initialized straight away.
        if (folderSyncInitialized || Snapshot.Settings.FolderSyncPath.Length == 0 && !File.Exists(FolderPublicationPath))
        {
            folderSyncInitialized = true;
            return;
        }
        try
        {
            // The device id is loaded once and reused for later calls.
            folderSyncDeviceId ??= await FolderSyncStore.DeviceIdAsync(directory, ct);
            var pending = await FolderSyncStore.ReadPendingAsync(FolderPublicationPath, ct);
            Set(Snapshot with { FolderSyncStatus = pending is null ? StringKey.FolderSyncReady : StringKey.FolderSyncPending }, false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A read failure marks sync as suppressed rather than failing startup; initialization
            // still counts as done.
            Set(Snapshot with { FolderSyncStatus = StringKey.FolderSyncSuppressed }, false);
        }
        folderSyncInitialized = true;
    }

    private async Task RunManagedRefreshLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The helper service is polled only while this client owns the connection; other
                // ticks are skipped.
                if (!Volatile.Read(ref ownsConnection)) continue;
                try
                {
                    await service.SendAsync(new ServiceRequest(ServiceAction.Status), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    // A failed poll is recorded and polling continues on the next 2-second tick.
                    RecordOperationFailure(exception);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
