/*
 * Refreshes the client's node groups, plan list, purchase account and release hint, and publishes
 * each result by replacing the immutable Snapshot through Set. Node and release refreshes capture
 * connection or authentication state before awaiting remote calls. They compare it again
 * afterwards, so results that belong to a replaced profile, connection generation or login are not
 * applied. In the release and action reads, the operation semaphore is held only while shared
 * state is read or applied, not during the remote calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    async Task<NodeGroupState> IClientController.RefreshNodesAsync(CancellationToken ct)
    {
        // When configurationApplyUnknown is set, the method returns null without contacting the
        // service, so callers must accept a null group state.
        if (configurationApplyUnknown) return null;
        // Generation, profile and identity are captured once so that EnsureProductCurrent can
        // compare them with the current values after each await.
        var generation = Interlocked.Read(ref connectionGeneration);
        var profileId = Snapshot.ProfileId;
        var identity = Snapshot.AutomationAccountIdentity;
        EnsureProductCurrent(generation, profileId, identity);
        var reply = await service.SendAsync(new ServiceRequest(ServiceAction.CoreGet,
            Path: H.CurrentSelectorPrefix), ct);
        EnsureProductCurrent(generation, profileId, identity);
        // A reply whose selector member is absent or is not an object is reported as
        // InvalidDataException.
        var inventory = JsonNode.Parse(reply.Data)?[H.ProxySelectorsMember] as JsonObject
                        ?? throw new InvalidDataException(L.T("BrandServiceError"));
        var list = new List<NodeItem>();
        var pingStates = LatencyFor(CurrentProfile);
        var latencyProviders = activeConfiguration is null ? null
            : await ReadLatencyProvidersAsync(activeConfiguration, null, ct);
        EnsureProductCurrent(generation, profileId, identity);
        // Shared latency fields are assigned only after the last currency check, so a stale reply
        // leaves them unchanged.
        latencyInventory = inventory;
        pingStates.ReadGroups(inventory);
        // A missing provider response is stored as an empty object, while ImportProviderLatency
        // still receives the possibly null value.
        this.latencyProviders = latencyProviders ?? new JsonObject();
        ImportProviderLatency(pingStates, latencyProviders);
        foreach (var pair in inventory)
        {
            // Groups without an "all" array are skipped, and every remaining member becomes its
            // own entry, so a name listed in two groups yields two nodes.
            if (pair.Value is not JsonObject group || group["all"] is not JsonArray members) continue;
            var selected = group["now"]?.GetValue<string>() ?? "";
            var kind = group["type"]?.GetValue<string>() ?? "";
            foreach (var member in members)
            {
                var name = member?.GetValue<string>() ?? "";
                if (configurationHelpers.Contains(name)) continue;
                // CanSelect requires both a manual group type and a group name that
                // OfflineNodeInventory allows.
                list.Add(LatencyNode(name, pair.Key, kind, name == selected, inventory, pingStates)
                    with { IsChained = chainedEntries.Contains(OfflineNodeInventory.TargetId(null, name)),
                        CanSelect = NodeGroupPresentation.IsManual(kind) && OfflineNodeInventory.AllowedGroup(pair.Key) });
            }
        }
        // The grouping snapshot is built from the same inventory as the node list, so both stay
        // consistent within one Set.
        var grouping = NodeGroupSnapshot.Create(inventory, activeConfiguration, configurationHelpers);
        var selectedName = NodeGroupPresentation.CurrentSelection(grouping, Snapshot.Settings.Mode);
        CaptureNodeInventory(grouping, latencyProviders);
        list = NodeGroupSnapshot.DecorateNodes(list, grouping, Snapshot.Phase);
        Set(Snapshot with { Nodes = list, NodeGrouping = grouping, SelectedNode = selectedName });
        return grouping;
    }

    internal async Task RefreshAccountPlansAsync(long? selectedId, CancellationToken ct)
    {
        var authentication = CaptureAuthentication(backend);
        var records = (await backend.PlansAsync(accountSession, ct: ct)).ToList();
        var purchaseId = CommerceRules.CurrentPlanId(purchaseAccount);
        if (accountSession is not null)
        {
            foreach (var id in new long?[] { purchaseId, selectedId }.OfType<long>().Distinct())
            {
                // Plans referenced by the account or by the caller, but absent from the first
                // listing, are fetched by id. Distinct avoids a second fetch when both ids are
                // equal.
                if (records.Any(plan => plan.GetProperty(H.Id).GetInt64() == id)) continue;
                // extra refers to the same list as records, so the fetched plans are appended to
                // records itself.
                var extra = records;
                extra.AddRange((await backend.PlansAsync(accountSession,
                    id, ct)).Where(plan => plan.GetProperty(H.Id).GetInt64() == id));
            }
        }
        // Authentication is compared only after all fetches and before Set, so plans loaded under
        // a replaced login are not published.
        CheckAuthentication(authentication, ct);
        Set(Snapshot with
        {
            Plans = records.SelectMany(plan => CreatePlanItems(plan, purchaseAccount!)).ToArray(),
            CurrentPlanId = purchaseId?.ToString(CultureInfo.InvariantCulture)
        });
        loadedAccountSections.Add(Sections.Plans);
    }

    internal async Task RefreshPurchaseAccountAsync(PanelSession session, CancellationToken ct)
    {
        var account = await backend.AccountAsync(session, ct);
        ct.ThrowIfCancellationRequested();
        var priorScope = CurrentAccountScope;
        // An account whose scope differs from the established scope is rejected before
        // purchaseAccount changes. With no prior scope, any account is accepted.
        if (priorScope is not null && priorScope != AccountScopeOf(session, account.Email))
            throw new BackendException(BackendErrorKind.IdentityMismatch,
                L.T("ApiError.AccountSessionMismatch"));
        purchaseAccount = account;
        Set(Snapshot with { CurrentPlanId = CommerceRules.CurrentPlanId(account)?
            .ToString(CultureInfo.InvariantCulture) });
    }

    private async Task RefreshReleaseHintAsync(CancellationToken ct)
    {
        await operation.WaitAsync(ct);
        bool guest;
        AuthenticationScope authentication;
        try
        {
            guest = Snapshot.IsGuest;
            authentication = backend is null ? null : CaptureAuthentication(backend);
            // A signed-in user without a backend has nothing to query. Guests read the publisher
            // release without an authentication scope.
            if (authentication is null && !guest) return;
        }
        finally { operation.Release(); }
        var identity = backendDiscovery.Identity;
        var release = guest
            ? ManagedWindowsRelease.Decode(await ReadPublisherReleaseAsync(identity, ct, false), identity)
            : ManagedWindowsRelease.Decode(await authentication.Client
                .ReleaseConfigurationAsync(ct), identity);
        await operation.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            if (authentication is not null) CheckAuthentication(authentication, ct);
            // The hint is applied only if the guest status did not change while the release was
            // being fetched.
            if (guest == Snapshot.IsGuest)
                ApplyManagedReleaseHint(release);
        }
        finally { operation.Release(); }
    }

    async Task<JsonElement> IClientController.ReadActionAsync(long actionId, CancellationToken ct)
    {
        await operation.WaitAsync(ct);
        AuthenticationScope authentication;
        try
        {
            // A missing backend fails with InvalidOperationException instead of a null
            // dereference.
            authentication = CaptureAuthentication(backend
                ?? throw new InvalidOperationException("Busy.Client"));
            CheckAuthentication(authentication, ct);
        }
        finally { operation.Release(); }
        var value = await ReadPublisherReleaseAsync(authentication.Client.Identity,
            ct, true);
        // The scope is checked again after the read, so a value fetched under a replaced login is
        // not returned.
        CheckAuthentication(authentication, ct);
        return value;
    }
}
