/*
 * Sends the member chosen for each proxy group to the running core through the service, then
 * refreshes the node list and checks that those choices took effect. In global mode it also
 * records the resolved exit route in saved preferences. CopyGroupServersAsync captures the
 * profile, account identity, authentication intent, configuration revision and connection
 * generation at entry, and a local check compares them again after each await, so a session change
 * aborts the work with an exception. Choices come from stored selections, optionally overlaid by a
 * transient node list that a ticket guards. A second helper applies a scoped candidate
 * configuration together with any provider payload update from the active geo plan.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// live replaces the snapshot grouping as the source of groups, transient supplies on-screen
    /// picks newer than transientTicket, and confirmBeforeTun makes any pick that did not stick
    /// after the refresh throw instead of being tolerated.
    /// </summary>
    public async Task CopyGroupServersAsync(
        NodeGroupState? live = null,
        NodeItem[]? transient = null,
        long transientTicket = 0,
        bool confirmBeforeTun = false,
        CancellationToken ct = default)
    {
        var profile = CurrentProfile;
        var identity = Snapshot.AutomationAccountIdentity;
        var intent = Volatile.Read(ref authenticationIntent);
        var revision = ConfigurationEditing.Revision(profile);
        var generation = connectionGeneration;
        // Throws when any of the five captured values no longer matches, so a switched profile,
        // account or connection never receives selections computed for the old one.
        void EnsureCurrent()
        {
            if (!ReferenceEquals(CurrentProfile, profile)
                || Snapshot.AutomationAccountIdentity != identity
                || Volatile.Read(ref authenticationIntent) != intent
                || ConfigurationEditing.Revision(CurrentProfile) != revision
                || connectionGeneration != generation)
                throw new InvalidOperationException(L.T("Session changed before copying node servers."));
        }
        EnsureCurrent();
        // Loading awaits, so the session is checked again before the loaded selections are read.
        await LoadNodeSelectionsAsync(false, ct);
        EnsureCurrent();
        var source = live ?? Snapshot.NodeGrouping;
        var groups = source?.Groups ?? Array.Empty<NodeGroupItem>();
        var choices = CurrentNodeSelections(profile, groups);
        if (transient is not null)
        {
            foreach (var node in transient.Where(n => n.IsSelected && NodeGroupPresentation.IsManual(n.Kind)))
            {
                // Skipped: the global group itself, groups that already have a stored choice in
                // global mode, and groups whose stored ticket is newer, e.g. stored ticket 5
                // against transientTicket 3.
                if (node.Group == LocalClientService.GlobalNodeName
                    || Snapshot.Settings.Mode == ProxyGroupKinds.GlobalMode
                        && choices.ContainsKey(node.Group)
                    || nodeSelectionTickets.GetValueOrDefault(
                        SelectionKey(profile, node.Group)) > transientTicket)
                    continue;
                // A system member replaces the stored choice only when it already equals it; any
                // other member name always overwrites.
                if (!NodeGroupPresentation.IsSystemMember(node.Name)
                    || choices.GetValueOrDefault(node.Group) == node.Name)
                    choices[node.Group] = node.Name;
            }
        }
        // Passed to GlobalNodeSelection.Project; its keys are later required to exist among the
        // refreshed groups.
        var routeOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        var globalKey = GlobalPinKey(profile);
        var lookup = TargetLookup(inventoryMetadata);
        // Only computed in global mode; compared later with the stored global selection to decide
        // whether preferences need rewriting.
        var captured = Snapshot.Settings.Mode == ProxyGroupKinds.GlobalMode
            ? GlobalNodeSelection.Project(
                choices,
                groups,
                true,
                routeOrder,
                nodeSelections.GetValueOrDefault(globalKey),
                lookup)
            : null;
        var initial = source is null
            ? default((string Group, string Name)?)
            : ProjectManagedAutomaticSelection(
                choices,
                source,
                profile.IsManaged,
                Snapshot.Settings.Mode);
        // Outside global mode nothing to send means nothing to verify; global mode goes on to
        // check its route even with no choices.
        if (choices.Count == 0 && Snapshot.Settings.Mode != ProxyGroupKinds.GlobalMode) return;
        // Records every pair actually sent or already applied, so the post-refresh check can
        // compare each one.
        var confirmed = confirmBeforeTun ? new Dictionary<string, string>(StringComparer.Ordinal) : null;
        var managedDrift = false;
        // Keys ordinally before the global group name get negative sort values and are applied
        // first, the global group gets zero, and later names follow it.
        foreach (var pair in choices.OrderBy(item => string.CompareOrdinal(item.Key, LocalClientService.GlobalNodeName)))
        {
            EnsureCurrent();
            var group = groups.FirstOrDefault(item => item.Name == pair.Key);
            // Unknown groups, groups the offline inventory rejects and members the group does not
            // list are skipped rather than sent.
            if (group is null || !OfflineNodeInventory.AllowedGroup(group.Name) || !group.Members.Contains(pair.Value, StringComparer.Ordinal))
                continue;
            if (confirmed is not null) confirmed[pair.Key] = pair.Value;
            if (group.Selected != pair.Value)
            {
                try
                {
                    // The group name is URI-escaped into the API path and the member goes in a
                    // JSON body of the form {"name": member}.
                    _ = await service.SendAsync(new(
                        ServiceAction.CoreProxyGroups,
                        null,
                        AppRouteCore.ApiPrefix + Uri.EscapeDataString(pair.Key),
                        JsonSerializer.Serialize(new { name = pair.Value })), ct);
                    EnsureCurrent();
                }
                catch (Exception ex) when (confirmed is null && transient is null &&
                    (Snapshot.Settings.Mode != ProxyGroupKinds.GlobalMode
                        || (pair.Key != LocalClientService.GlobalNodeName
                            && !routeOrder.ContainsKey(pair.Key)))
                    && ex is not OperationCanceledException && !ct.IsCancellationRequested)
                {
                    // Only plain calls tolerate a failed send, and in global mode only for groups
                    // outside the global group and its route chain; cancellation always
                    // propagates.
                    managedDrift = true;
                }
            }
        }
        EnsureCurrent();
        NodeGroupState? nodes = null;
        // A failed refresh is tolerated under the same conditions, except that global mode always
        // rethrows because its route must be verified below.
        try { nodes = await RefreshNodesAsync(ct); }
        catch (Exception ex) when (confirmed is null && transient is null
            && Snapshot.Settings.Mode != ProxyGroupKinds.GlobalMode
            && ex is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            managedDrift = true;
        }
        EnsureCurrent();
        // With confirmBeforeTun, each confirmed group must report the sent member as selected in
        // the refreshed state.
        if (confirmed?.Any(pair => nodes?.Groups.FirstOrDefault(
            group => group.Name == pair.Key)?.Selected != pair.Value) == true)
            throw new InvalidOperationException("A protected policy changed before the connection finished; selections were left unchanged.");
        if (Snapshot.Settings.Mode == ProxyGroupKinds.GlobalMode)
        {
            var actual = (nodes?.Groups ?? Array.Empty<NodeGroupItem>())
                .ToDictionary(group => group.Name, StringComparer.Ordinal);
            // The global group, every group on the projected route, and a proxy exit reachable
            // from the global group must all be present.
            if (!actual.ContainsKey(LocalClientService.GlobalNodeName)
                || routeOrder.Keys.Any(name => !actual.ContainsKey(name))
                || !GlobalNodeSelection.HasProxyExit(
                    LocalClientService.GlobalNodeName,
                    actual,
                    choices,
                    false))
            {
                throw new InvalidOperationException(
                    L.T("A usable proxy route is unavailable."));
            }
        }
        // The managed automatic choice is saved only when the snapshot shows a selected node in
        // that group.
        if (initial is { } chosen
            && Snapshot.Nodes.Any(node => node.Group == chosen.Group && node.IsSelected))
        {
            var selectionKey = SelectionKey(profile, chosen.Group);
            // A new dictionary replaces the old one rather than editing it in place.
            nodeSelections = new(nodeSelections, StringComparer.Ordinal) { [selectionKey] = chosen.Name };
            AcceptNodeSelection(selectionKey);
            try
            {
                // File, data, access, crypto and Win32 errors while saving become a notice,
                // leaving the selection applied but unsaved.
                await SavePreferencesAsync(ct, nodeSelections: nodeSelections, beforeNotify: EnsureCurrent);
                EnsureCurrent();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or Win32Exception)
            { Set(Snapshot with { Notice = L.T("Could not save the current TUN member.") }); }
        }
        if (Snapshot.Settings.Mode == ProxyGroupKinds.GlobalMode &&
            choices.TryGetValue(LocalClientService.GlobalNodeName, out var selected))
        {
            // The snapshot must show the chosen global member as selected.
            if (!Snapshot.Nodes.Any(
                    n => n.Group == LocalClientService.GlobalNodeName && n.Name == selected && n.IsSelected))
                throw new InvalidOperationException("The selected proxy exit did not take effect.");
            var globalSel = SelectionKey(profile, LocalClientService.GlobalNodeName);
            var globalGroup = nodes?.Groups.FirstOrDefault(
                g => g.Name == LocalClientService.GlobalNodeName);
            // Follows the route from the global group through the refreshed groups to its final
            // group and member.
            var route = globalGroup is null
                ? null
                : GlobalNodePicker.Follow(globalGroup, nodes!.Groups, null);
            var metadata = route is null ? null : TargetLookup(inventoryMetadata)(route.Group.Name, route.Member);
            var encoded = route is null ? null : GlobalNodeSelection.Pin.Encode(route, metadata);
            // When a route chain exists, the metadata looked up before sending must equal a fresh
            // lookup, catching an inventory change during the copy.
            if (routeOrder.Count > 0 &&
                (route is null || lookup(route.Group.Name, route.Member) != metadata))
                throw new InvalidOperationException(L.T("The terminal route changed before its concrete server could be verified."));
            // Preferences are rewritten only when the stored global choice or the encoded pin
            // differs from what was just applied.
            if (captured is not null && (nodeSelections.GetValueOrDefault(globalSel) != captured
                    || nodeSelections.GetValueOrDefault(globalKey) != encoded))
            {
                var next = new Dictionary<string, string>(
                    nodeSelections,
                    StringComparer.Ordinal)
                {
                    [globalSel] = captured,
                };
                // With no resolvable route, any stale pin is dropped instead of being kept.
                if (encoded is null) next.Remove(globalKey);
                else next[globalKey] = encoded;
                await SavePreferencesAsync(
                    ct,
                    nodeSelections: next,
                    beforeNotify: EnsureCurrent);
                EnsureCurrent();
                // The in-memory selections change only after the save and the session check both
                // succeed.
                nodeSelections = next;
            }
        }
        if (managedDrift)
            Set(Snapshot with { Notice = L.T("Selection saved; refresh the console to confirm the current route.") });
    }

    /// <summary>
    /// Returns whatever ApplyLiveConfigurationAsync reports for the scope's runtime revision; the
    /// provider update is null when no geo plan is active.
    /// </summary>
    private async Task<bool> ApplyScopedCandidateAsync(
        NodeSourceScope scope,
        string candidate,
        CancellationToken ct)
    {
        var providerUpdate = activeGeoPlan?.PrepareProviderPayloadUpdate(scope.Configuration, candidate);
        return await ApplyLiveConfigurationAsync(scope.RuntimeRevision, candidate, providerUpdate, ct);
    }
}
