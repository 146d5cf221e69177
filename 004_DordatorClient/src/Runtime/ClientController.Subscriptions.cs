using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Numerics;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Saved subscription content and refresh scopes.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private void SupersedeSubscriptionRestore()
    {
        lock (profileRefreshSync)
        {
            // The intent counter is bumped under the same lock as the cancel, so an in-flight
            // restore sees both the cancel and the newer generation.
            Interlocked.Increment(ref connectionChangeIntent);
            subscriptionRestore?.Cancel();
        }
    }

    /// <summary>
    /// A managed profile is applied before saving only when it is the selected profile, has no
    /// pending content, is owned and known-applied, and the content actually changed.
    /// </summary>
    private bool ShouldApplyManagedBeforeSaving(StoredProfile? existing, StoredProfile candidate)
        => existing is not null
            && existing.IsManaged
            && existing.PendingSubscriptionContent == null
            && ownsConnection
            && !configurationApplyUnknown
            && existing.Id == Snapshot.ProfileId
            && existing.Content != candidate.Content;

    private static string[] SavedSubscriptionWarnings(StoredProfile candidate, ClientSettings settings)
    {
        try
        {
            return ConfigurationFieldAuditPlan.Create(candidate, settings, null).Warnings;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException
            or JsonException or YamlDotNet.Core.YamlException or ArgumentException or FormatException or OverflowException)
        {
            return [];
        }
    }

    private void UseSavedSubscriptionAfterStop()
    {
        // Pending subscription content is promoted only after the connection is stopped and
        // cleanup is done, so a running core never has its profile swapped underneath it.
        if (ownsConnection || cleanupPending || !profiles.Any(p => p.PendingSubscriptionContent != null)) return;
        profiles = profiles.Select(p => p.SavedSource()).ToList();
        UpdateProfiles();
    }

    private void RestoreRunningSubscription(StoredProfile? previous)
    {
        if (previous?.PendingSubscriptionContent is not { } saved) return;
        var index = profiles.FindIndex(p => p.Id == previous.Id && p.Content == saved);
        // A profile that was replaced since the save, or is already the same instance, is left
        // untouched. The list is copied before editing, so existing readers keep the old list.
        if (index < 0 || ReferenceEquals(previous, profiles[index])) return;
        profiles = profiles.ToList();
        profiles[index] = previous;
        UpdateProfiles();
    }

    private bool CanReloadSubscription(string configuration)
    {
        // A reload is refused without a runtime revision or geo plan, with rewriting enabled, or
        // with any enabled chain.
        if (string.IsNullOrEmpty(runtimeRevision) || activeGeoPlan == null || Snapshot.Rewrite.Enabled
            || CurrentProfile.Chains.Any(c => c.IsEnabled))
            return false;
        if (Snapshot.Settings.Mode == baa.dli.cO()) return true;
        var grouping = Snapshot.NodeGrouping;
        if (grouping is null) return false;
        // ToDictionary throws if the configuration holds two groups with the same name.
        var groups = ConfigurationEditing.Objects(JsonNode.Parse(configuration)?[baa.dli.aba()])
            .ToDictionary(group => ConfigurationEditing.Text(group, baa.dli.Og()), StringComparer.Ordinal);
        foreach (var item in grouping.Groups.Where(group => NodeGroupPresentation.IsManual(group.Kind)))
        {
            if (item.Name == baa.dli.DF() && !groups.ContainsKey(baa.dli.DF()))
            {
                if (item.Selected != baa.dli.Km()) return false;
                continue;
            }
            // Each manual group selection must still be the first member of a group of the same
            // name in the new configuration. Otherwise reloading would change the user's node
            // choice.
            if (!groups.TryGetValue(item.Name, out var group)
                || group[baa.dli.aaJ()] is not JsonArray members
                || members.Count == 0
                || members[0]?.ToString() != item.Selected)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A refresh result is applied only if nothing about the account, session, profile, core
    /// inputs, connection ownership or generation has changed since it was scheduled.
    /// </summary>
    private bool SubscriptionScopeMatches(SubscriptionRefreshScope scope)
        => !configurationApplyUnknown
            && !disposing
            && !stopping.IsCancellationRequested
            && !Snapshot.PortableRecoveryRequired
            && !Snapshot.FolderSyncBusy
            && scope.AccountIdentity == Snapshot.AutomationAccountIdentity
            && scope.AuthenticationIntent == Volatile.Read(ref authenticationIntent)
            && CurrentAccountScope == scope.AccountScope
            && Snapshot.IsAuthenticated == scope.Authenticated
            && Snapshot.IsGuest == scope.Guest
            && (!scope.Profile.IsManaged
                || ReferenceEquals(backend, scope.Client) && ReferenceEquals(accountSession, scope.Session))
            && Snapshot.ProfileId == scope.SelectedProfileId
            && SettingsChangePolicy.SameCoreInputs(scope.Settings, Snapshot.Settings)
            && ownsConnection == scope.Connected
            && Interlocked.Read(ref connectionGeneration) == scope.Generation
            && profiles.Contains(scope.Profile);
}
