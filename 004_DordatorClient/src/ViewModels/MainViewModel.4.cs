using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Dordator.Client.Localization;
using Dordator.Client.Resources;
using Dordator.Client.Services;
using Dordator.Client.Services.GeoResources;
using Dordator.Client.UI;
using System.Windows;
using Dordator.Client.Infrastructure;

namespace Dordator.Client.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private const int MaximumTestTargets = 12;

        void PrepareNodeRows()
        {
            var state = State;
            var primary = NodeGroupView?.Primary;
            // Rows are rebuilt when the snapshot instance changes, or when the primary group or UI
            // language differs from the last build; the same snapshot with the same group and
            // language returns early.
            if (ReferenceEquals(nodeRowsState, state))
            {
                if (nodeRowsGroup == primary?.Name && nodeRowsLanguage == L.CurrentLanguage)
                    return;
            }
            var previous = nodeRowsState;
            // Cached latency and selection may carry over only when account, profile, inventory
            // revision, mode and the active profile's revision all match the previous snapshot; a
            // first build (no previous snapshot) never carries over.
            var profileRevisionUnchanged = previous != null &&
                                           previous.AutomationAccountIdentity == state.AutomationAccountIdentity &&
                                           previous.ProfileId == state.ProfileId &&
                                           previous.NodeInventoryRevision == state.NodeInventoryRevision &&
                                           previous.Settings.Mode == state.Settings.Mode &&
                                           previous.Profiles.FirstOrDefault(p => p.Id == previous.ProfileId)?.Revision ==
                                           state.Profiles.FirstOrDefault(p => p.Id == state.ProfileId)?.Revision;
            var oldMembers = profileRevisionUnchanged
                ? memberRows.ToDictionary(RowIdentity)
                : [];
            var oldInventory = profileRevisionUnchanged
                ? inventoryRows.ToDictionary(RowIdentity)
                : [];
            // The visible rows are cleared only when the scope changed, so a rebuild under the
            // same scope keeps the list stable.
            if (!profileRevisionUnchanged)
                visibleNodeRows.Clear();
            nodeRowsState = state;
            nodeRowsGroup = primary?.Name;
            nodeRowsLanguage = L.CurrentLanguage;
            nodeRowTargets.Clear();
            // Target ids that occur more than once are dropped, so a row whose id is duplicated
            // can never be selected.
            var targets = state.NodeInventoryTargets.GroupBy(x => x.Id, StringComparer.Ordinal)
                .Where(x => x.Count() == 1).ToDictionary(x => x.Key, x => x.Single(), StringComparer.Ordinal);

            memberRows = GlobalNodePicker.Rows(state).Select(row =>
            {
                // A nested group row takes the details of its chosen child: a single manual member
                // first, then an explicit fallback member, and only when no stored state exists a
                // computed fallback free of conflicts. With no choice, or no matching child, the
                // row keeps its group form.
                if (row.IsNestedGroup)
                {
                    var nested = state.NodeGrouping?.Groups.FirstOrDefault(item => item.Name == row.Name);
                    if (nested != null)
                    {
                        var nestedState = state.NodeGrouping!.GroupStates.TryGetValue(nested.Name, out var stored)
                            ? stored
                            : null;
                        string? selected;
                        if (nestedState is { ManualMembers.Count: 1 and var name })
                            selected = name;
                        else if (nestedState is { UseFallback: true, FallbackMember: not null and var name2 })
                            selected = name2;
                        else if (nestedState is null &&
                                 NodeGroupPresentation.ConflictFreeFallback(nested, state.NodeGrouping.Groups, null) is
                                     { } calculated)
                            selected = calculated;
                        else selected = null;
                        if (selected != null)
                        {
                            var child = NodeGroupPresentation.Capture(nested, state.NodeInventoryTargets, state.NodeGrouping.Groups)
                                .Rows.FirstOrDefault(item => item.Name == selected && item.Kind != NodeType.GroupOption);
                            if (child != null)
                                row = row with
                                {
                                    Name = child.Name,
                                    DisplayName = child.DisplayName,
                                    Address = child.Address,
                                    Detail = L.T(StringTable.NodesNestedGroupDetail(1)) + NodeGroupPresentation.Normalize(nested.Kind) + L.T(StringTable.SettingsProfilePickerSeparator) + child.Name,
                                    TargetId = child.TargetId,
                                    Provider = child.Provider,
                                    Probe = child.Probe,
                                    Latency = child.Latency,
                                    LatencyState = child.LatencyState,
                                    Network = child.Network,
                                    Chain = child.Chain,
                                    IsSelected = child.IsSelected,
                                    IsPinnedSelection = false,
                                    IsExplicitSelection = false,
                                    IsPendingActionFallback = false,
                                    CanEdit = false
                                };
                        }
                    }
                }
                // While not connected, the last latency for the same row identity is kept, so
                // results survive until a new test replaces them.
                if (state.Phase != ConnectionPhase.Connected &&
                    oldMembers.TryGetValue(RowIdentity(row), out var previousRow))
                    row = row with
                    {
                        LatencyState = previousRow.LatencyState,
                        Latency = previousRow.Latency
                    };
                // A row is selectable only if its target id is unique in the inventory and route
                // or provider rows are allowed by the settings.
                return row with
                {
                    CanSelect = targets.TryGetValue(row.TargetId, out _) &&
                                (!row.IsRoute || state.Settings.RouteChoices) &&
                                (!row.IsProvider || state.Settings.ProviderChoices)
                };
            }).ToArray();
            // Only members of the primary group that match the search decide which inventory
            // targets are listed; the lookup key pairs name with target id.
            var primaryMembers = memberRows.Where(row => row.Group == primary?.Name && MatchesNodeMember(row))
                .ToLookup(row => (row.Name, row.TargetId));
            inventoryRows = state.NodeInventoryTargets.Where(target => primaryMembers[(target.Name, target.Id)].Any())
                .Select(target =>
                {
                    // An old inventory row is reused only when it was explicitly selected, or is a
                    // chained target shown as selected, and still points at the same target id;
                    // otherwise latency and selection come fresh from the target.
                    var old = oldInventory.TryGetValue(RowIdentity(target), out var row) &&
                              (row.IsExplicitSelection ||
                               target.IsChained &&
                               row.IsVisualSelection) && row.TargetId == target.Id
                        ? row
                        : null;
                    return new NodeItem
                    {
                        Name = target.Name,
                        DisplayName = target.Name,
                        Address = target.Address,
                        Detail = TargetLabel(target),
                        Kind = target.Kind,
                        TargetId = target.Id,
                        Provider = target.Provider,
                        Group = target.Group,
                        ProfileId = state.ProfileId,
                        Probe = target.Probe,
                        Latency = old?.Latency ?? 0,
                        LatencyState = old?.LatencyState ?? L.T(StringTable.NodesLatencyIdle),
                        Network = old?.Network,
                        Chain = target.Chain,
                        IsSelected = old?.IsSelected ?? target.IsSelected,
                        IsExplicitSelection = old?.IsExplicitSelection ?? target.IsSelected,
                        IsDisplaySelection = old?.IsDisplaySelection ?? target.IsSelected,
                        IsPinnedSelection = old?.IsPinnedSelection ?? target.IsPinned,
                        IsPendingActionFallback = old?.IsPendingActionFallback ?? false,
                        IsCustom = target.IsCustom,
                        CanEdit = false,
                        CanSelect = targets.TryGetValue(target.Id, out _) &&
                                    (state.Settings.Mode == ClientSettings.MixMode ||
                                     state.Settings.RouteChoices) &&
                                    (state.Settings.Mode == ClientSettings.MixMode ||
                                     state.Settings.ProviderChoices)
                    };
                })
                .ToArray();
        }

        static string NestedGroupDetail(NodeGroupItem group, ClientSnapshot state)
        {
            var kind = NodeGroupPresentation.Normalize(group.Kind);
            var leaf = state.NodeGrouping is { } grouping
                ? NodeGroupPresentation.SelectedLeaf(group, grouping.Groups)
                : null;
            // Group options get their own text; other groups show either a no-selection text or a
            // connected or disconnected prefix followed by the chosen leaf name.
            return kind == NodeType.GroupOption
                ? L.T(StringTable.NodesNestedGroupDetail(0))
                : leaf == null
                    ? L.T(StringTable.NodesNestedGroupDetail(2))
                    : (state.Phase == ConnectionPhase.Connected
                          ? L.T(StringTable.NodesNestedGroupDetail(3))
                          : L.T(StringTable.NodesNestedGroupDetail(4))) +
                      leaf.Value.Item1;
        }

        /// <summary>
        /// A provider, when present, goes on a second line, e.g. "node-a" and "sub1" give
        /// "node-a\nsub1".
        /// </summary>
        static string TargetLabel(NodeInventoryTarget target) =>
            target.Provider is null ? target.Name : $"{target.Name}\n{target.Provider}";

        internal bool IsCurrentNodeRow(NodeItem row)
        {
            // Rows are prepared first so membership is checked against the current snapshot, not a
            // stale one.
            PrepareNodeRows();
            return nodeRowTargets.ContainsKey(row);
        }

        internal bool CanEditNodeRow(NodeItem row)
        {
            PrepareNodeRows();
            // Chained targets are always editable; raw-editable targets only outside managed
            // state; nested group rows never.
            return !row.IsNestedGroup && nodeRowTargets.TryGetValue(row, out var target) &&
                   target is { IsChained: var chained, CanEditRaw: var editable } && (chained || (!State.IsManaged && editable));
        }

        /// <summary>
        /// Selection needs a loaded inventory (a non-empty revision) and a settled phase; mix mode,
        /// pending work, recovery and folder sync all block it.
        /// </summary>
        public bool CanChooseNode =>
            State.Settings.Mode != ClientSettings.MixMode &&
            CanInteract &&
            !selectingNode &&
            !IsConnectionChanging &&
            !NeedsStopRetry &&
            !State.RecoveryWaiting &&
            !State.PortableRecoveryRequired &&
            !State.FolderSyncBusy &&
            State.NodeInventoryRevision.Length > 0 &&
            State.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Connected or ConnectionPhase.Faulted;

        internal ClientRequest? NodeSelectionRequest(NodeItem row)
        {
            // A pinned row cannot be reselected while connected, and only rows of a manual group
            // kind can be chosen.
            if (!CanChooseNode || !IsCurrentNodeRow(row) || !row.CanSelect ||
                (row.IsPinnedSelection && State.Phase == ConnectionPhase.Connected) ||
                !NodeGroupPresentation.IsManual(row.Kind)) return null;
            // The expected revisions come from the snapshot the rows were built from, so the
            // backend can reject the request if the state moved on since the user saw them.
            var scopedProfile = nodeRowsState!.Profiles.SingleOrDefault(x => x.Id == nodeRowsState.ProfileId);
            if (scopedProfile == null || scopedProfile.Revision.Length == 0) return null;
            return new ClientRequest(ClientAction.SelectNode)
            {
                Id = row.Name,
                Group = row.Group,
                ExpectedAccountIdentity = nodeRowsState.AutomationAccountIdentity,
                ExpectedProfileRevision = scopedProfile.Revision,
                ExpectedInventoryRevision = nodeRowsState.NodeInventoryRevision,
                ExpectedNodeTargetId = row.TargetId
            };
        }

        async Task<bool> RunNodeSelectionAsync(ClientRequest request, CancellationToken caller)
        {
            // Guards against overlapping selections; the flag is cleared in finally on every path.
            if (selectingNode) return false;
            selectingNode = true;
            RefreshBindings();
            var request1 = await Foreground("NodeSelection", cancellationSource =>
            {
                cancellationSource.Add(new OperationCancellation
                    { Token = caller, Observer = value => userCancellations = value });
                return request;
            });
            try
            {
                using var guarded = await Foreground("NodeSelectionGuard");
                var result = await backend.Guarded(request1, guarded.Token);
                // A cleared cancellation observer means the user cancelled, so the pending refresh
                // is discarded and the result ignored.
                if (userCancellations == null)
                {
                    result.DiscardPendingRefresh();
                    return false;
                }

                var transition = result.Transition;
                // During an account switch the transition text names the old and new account
                // instead of the selection.
                if (result.StateUpdated &&
                    result.State.AccountSwitch is
                        { Phase: AccountSwitchPhase.Starting or AccountSwitchPhase.Switching, OldAccount: not null })
                    transition = new ClientTransition(ClientAction.SwitchAccount,
                        $"{L.T(StringTable.MainTransitionStoppingPrefix)}{result.State.AccountSwitch.OldAccount.Name}{L.T(StringTable.ActivePhasesTransitionMiddle)}{result.State.AccountSwitch.NewAccount.Name}");
                // State is applied only if it was updated and its scope still matches the request;
                // a whole-clipboard import never takes state here.
                var acceptsState = result.StateUpdated &&
                                   request1.Action != ClientAction.ImportWholeClipboard &&
                                   !ScopeChanged(request1, result.State);
                if (acceptsState) Apply(result.State);
                if (acceptsState && result.HasNodeInventoryUpdate)
                    ApplyConfirmedNodeInventoryUpdate(result.State, result.NodeInventoryUpdate, persist: false);
                if (acceptsState && result.HasGeoUpdate)
                    ApplyConfirmedGeoUpdate(result.State, result.GeoUpdate, persist: false);
                if (acceptsState) Reboot("NodeSelectionAcceptedState", result);
                // A rejected state still rebuilds from the result's projection, and presentation
                // tied to authentication is purged when authentication changed.
                if (!acceptsState)
                {
                    RebootWithProjection("NodeSelectionRejectedStateProjection", result);
                    await Reboot("NodeSelectionRejectedState");
                    if (AuthenticationChanged())
                        PurgeAuthenticatedPresentation();
                }

                await P(result);
                return true;
            }
            catch (Exception ex)
            {
                await ApplyInterrupted(ex);
                return false;
            }
            finally
            {
                selectingNode = false;
                userCancellations = null;
                await UI(RefreshBindings);
            }
        }

        /// <summary>
        /// The general error comes first, then each unresolved provider or one with a status; empty
        /// parts are left out.
        /// </summary>
        public string NodeInventoryStatus => string.Join(StringTable.MainStatusJoiner, new[]
        {
            ClientStateDisplay.NodeInventory(State.NodeInventoryError)
        }.Concat(State.NodeInventoryProviders.Where(p => !p.IsResolved || p.Status.Length > 0)
            .Select(p => p.Name + StringTable.SettingsProfilePickerSeparator +
                         ClientStateDisplay.NodeInventory(p.Status))).Where(x => !string.IsNullOrEmpty(x)));

        public string NodeInventoryViewHint
        {
            get
            {
                if (ShowAllGroupMembers || NodeGroupView?.Primary == null)
                    return L.T(StringTable.ProfileNodeInventoryShowingAllHint);
                if (State.Settings.Mode != ClientSettings.ProxyMode)
                    return StringTable.CommonPhraseFloat13;
                PrepareNodeRows();
                // The hidden-services hint is shown only when some non-system member can't be
                // selected and the primary group has no non-system manual member.
                if (!memberRows.Any(n => !n.CanSelect && !NodeGroupPresentation.IsSystemMember(n.Name)) ||
                    NodeGroupPresentation.GlobalManualMembers(NodeGroupView.Primary, State.NodeGrouping.Groups)
                        .Any(n => !NodeGroupPresentation.IsSystemMember(n)))
                    return StringTable.CommonPhraseFloat13;
                return L.T(StringTable.SettingsProfilePickerServicesHiddenHint);
            }
        }

        private bool MatchesNodeMember(NodeItem node) =>
            Matches(node.Name, NodeSearch) || Matches(node.DisplayName, NodeSearch) ||
            Matches(node.Detail, NodeSearch) ||
            node.IsNestedGroup && State.NodeGrouping?.Groups.FirstOrDefault(x => x.Name == node.Name) is { } nested &&
            Matches(NodeGroupPresentation.TypeTitle(nested.Kind), NodeSearch) ||
            nodeRowTargets.TryGetValue(node, out var target) && target != null && Matches(target.Protocol, NodeSearch);

        /// <summary>
        /// No empty text is shown while searching or showing all members; otherwise the group's
        /// inventory status, if any, explains the empty list.
        /// </summary>
        string? NodeGroupEmptyText =>
            NodeGroupView?.Primary == null ||
            ShowAllGroupMembers ||
            !string.IsNullOrWhiteSpace(NodeSearch)
                ? null
                : NodeGroupView.Primary.InventoryStatus is { Length: > 0 } status
                    ? L.T(StringTable.ProfileNodeInventoryEmpty) + ClientStateDisplay.NodeInventory(status)
                    : L.T(StringTable.ProfileNodeInventoryNoMatching);

        internal QuickPanelContent QuickPanel(string? requestedGroup, bool sorted, int page) =>
            QuickPanelContent.Create(State, requestedGroup, sorted, page);

        internal ClientRequest? QuickPanelSelectionRequest(QuickPanelRow row)
        {
            if (!CanChooseNode || !row.CanSelect || row.Group.Length == 0 || !row.Scope.Matches(State) ||
                row.Scope.ProfileRevision.Length == 0 || row.Scope.InventoryRevision.Length == 0)
                return null;
            // The name and group must pick exactly one member; Take(2) is enough to tell one from
            // many.
            var members = GlobalNodePicker.Rows(State)
                .Where(item => item.Name == row.Name && item.Group == row.Group).Take(2).ToArray();
            if (members.Length != 1 || !members[0].CanSelect || NodeGroupPresentation.IsManual(members[0].Kind) ==
                false || (members[0].IsPinnedSelection && State.Phase == ConnectionPhase.Connected)) return null;
            return new ClientRequest(ClientAction.SelectNode)
            {
                Id = row.Name,
                Group = row.Group,
                ExpectedAccountIdentity = row.Scope.Account,
                ExpectedProfileRevision = row.Scope.ProfileRevision,
                ExpectedInventoryRevision = row.Scope.InventoryRevision,
                ExpectedNodeTargetId = row.TargetId
            };
        }

        internal ClientRequest? QuickPanelTestRequest(QuickPanelContent content)
        {
            var ids = content.TestTargetIds.ToArray();
            // A test needs between 1 and MaximumTestTargets ids, and every visible row must still
            // belong to the current scope.
            if (!CanTestLatency || ids.Length is < 1 or > MaximumTestTargets ||
                content.VisibleRows.Any(row => !row.Scope.Matches(State))) return null;
            var scope = QuickPanelScope.Capture(State);
            if (scope.ProfileRevision.Length == 0 || scope.InventoryRevision.Length == 0) return null;
            return new ClientRequest(ClientAction.TestQuickPanel)
            {
                Id = scope.Profile,
                Group = content.Group?.Name,
                NodeTargetIds = ids,
                ExpectedAccountIdentity = scope.Account,
                ExpectedProfileRevision = scope.ProfileRevision,
                ExpectedInventoryRevision = scope.InventoryRevision
            };
        }

        internal ClientRequest? NodeInventoryRequest(bool refresh)
        {
            var scope = QuickPanelScope.Capture(State);
            // Both load and refresh need a loaded profile and inventory revision; refresh also
            // needs at least one HTTP node source.
            if (!(refresh ? CanRefreshNodeSources : CanLoadNodeInventory) || scope.ProfileRevision.Length == 0 ||
                scope.InventoryRevision.Length == 0) return null;
            if (refresh && !State.HasHttpNodeSources) return null;
            return new ClientRequest(refresh ? ClientAction.UpdateNodeInventorySources : ClientAction.LoadNodeInventory)
            {
                Id = scope.Profile,
                ExpectedAccountIdentity = scope.Account,
                ExpectedProfileRevision = scope.ProfileRevision,
                ExpectedInventoryRevision = scope.InventoryRevision
            };
        }
    }
}
