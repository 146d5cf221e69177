/*
 * Builds the node list rows for the main view and turns user choices on them into guarded client
 * requests. PrepareNodeRows rebuilds two row sets from the current ClientSnapshot: member rows
 * from the global node picker and inventory rows from unique inventory targets. It records which
 * target each row came from in nodeRowTargets. Selection, edit, test and inventory requests first
 * check interaction flags and then stamp the account, profile revision and inventory revision they
 * expect. Callers that read the rows call PrepareNodeRows first, so the cached rows follow the
 * latest state.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using System.Windows;

namespace Dordator.Client.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Upper bound on target ids in one quick panel latency test; a content with 13 ids yields
        /// no request.
        /// </summary>
        private const int MaximumTestTargets = 12;

        /// <summary>
        /// Rebuilds memberRows, inventoryRows and nodeRowTargets from State unless nothing relevant
        /// changed since the last build.
        /// </summary>
        void PrepareNodeRows()
        {
            var state = State;
            var primary = NodeGroupView?.Primary;
            // The cache check uses reference equality on the snapshot, so a new snapshot object
            // always forces a rebuild even if its values are equal; the same snapshot rebuilds
            // only when the primary group name or UI language changed.
            if (ReferenceEquals(nodeRowsState, state))
            {
                if (nodeRowsGroup == primary?.Name && nodeRowsLanguage == L.CurrentLanguage)
                    return;
            }
            var previous = nodeRowsState;
            // Cached latency may carry over only when account, profile, inventory revision, mode
            // and the active profile's revision all match the previous snapshot; a first build (no
            // previous snapshot) never carries over.
            var profileRevisionUnchanged = previous != null &&
                                           previous.AutomationAccountIdentity == state.AutomationAccountIdentity &&
                                           previous.ProfileId == state.ProfileId &&
                                           previous.NodeInventoryRevision == state.NodeInventoryRevision &&
                                           previous.Settings.Mode == state.Settings.Mode &&
                                           previous.Profiles.FirstOrDefault(p => p.Id == previous.ProfileId)?.Revision ==
                                           state.Profiles.FirstOrDefault(p => p.Id == state.ProfileId)?.Revision;
            // Previous rows are indexed by RowIdentity, keeping the first row for a repeated
            // identity; when the snapshot cannot carry over, both lookups stay empty and nothing
            // is reused.
            var oldMembers = profileRevisionUnchanged
                ? memberRows.GroupBy(RowIdentity).ToDictionary(x => x.Key, x => x.First())
                : [];
            var oldInventory = profileRevisionUnchanged
                ? inventoryRows.GroupBy(RowIdentity).ToDictionary(x => x.Key, x => x.First())
                : [];
            // visibleNodeRows is emptied only when cached values cannot carry over; otherwise it
            // is left as it is.
            if (!profileRevisionUnchanged)
                visibleNodeRows.Clear();
            nodeRowsState = state;
            nodeRowsGroup = primary?.Name;
            nodeRowsLanguage = L.CurrentLanguage;
            // Cleared before both row sets are added, so the map holds only rows from this build.
            nodeRowTargets.Clear();
            // Targets whose id occurs more than once are dropped entirely: ids A, A, B give a map
            // holding only B, so rows pointing at A find no target.
            var targets = state.NodeInventoryTargets.GroupBy(x => x.Id, StringComparer.Ordinal)
                .Where(x => x.Count() == 1).ToDictionary(x => x.Key, x => x.Single(), StringComparer.Ordinal);

            memberRows = GlobalNodePicker.Rows(state).Select(source =>
            {
                NodeInventoryTarget? target = null;
                // Only a non-empty target id is looked up; a missing or empty id leaves target
                // null.
                if (source.TargetId is { Length: > 0 } sourceTargetId) targets.TryGetValue(sourceTargetId, out target);
                var nestedGroup = source.IsNestedGroup
                    ? state.NodeGrouping?.Groups.FirstOrDefault(group => group.Name == source.Name)
                    : null;
                // Target latency fields take priority over the source row, and the source values
                // are used only when no inventory target is found. Nothing can be selected while
                // the mode is Direct, nor a row whose target id is not unique.
                var row = source with
                {
                    CanSelect = source.CanSelect && state.Settings.Mode != ProxyMode.Direct
                        && (source.TargetId is not { Length: > 0 } || target is not null),
                    VisibleName = nestedGroup is not null
                        ? NodeGroupPresentation.DisplayName(nestedGroup)
                        : target is null ? source.VisibleName : TargetLabel(target),
                    Detail = nestedGroup is not null
                        ? NestedGroupDetail(nestedGroup, state)
                        : NodeGroupPresentation.ProtocolLabel(target?.Protocol ?? "", source.Name, source.Detail),
                    DelayMs = target?.DelayMs ?? source.DelayMs,
                    RawDelayMs = target?.RawDelayMs ?? source.RawDelayMs,
                    IsLatencyStale = target?.IsLatencyStale ?? source.IsLatencyStale,
                    DelayDivisor = target?.DelayDivisor ?? source.DelayDivisor,
                    IsTesting = target?.IsTesting ?? source.IsTesting
                };
                // While not connected, a row with no delay takes the delay of the previous row
                // with the same identity, which is only possible when oldMembers was filled.
                if (state.Phase != ConnectionPhase.Connected && row.DelayMs is null &&
                    oldMembers.TryGetValue(RowIdentity(row), out var previousRow))
                    row = row with { DelayMs = previousRow.DelayMs, RawDelayMs = previousRow.RawDelayMs };
                // Records the target, possibly null, that this row was built from; lookups later
                // use record equality, so any equal row finds it.
                nodeRowTargets[row] = target;
                return row;
            }).ToArray();
            // Only primary-group rows that pass the current search become candidates, keyed by
            // name and target id; a missing key gives an empty sequence rather than an error.
            var primaryMembers = memberRows.Where(row => row.Group == primary?.Name && MatchesNodeMember(row))
                .ToLookup(row => (row.Name, row.TargetId));
            // The filter on the unique-target map excludes duplicated ids here as well, so each
            // inventory row has exactly one target.
            inventoryRows = state.NodeInventoryTargets.Where(target => targets.ContainsKey(target.Id))
                .Select(target =>
                {
                    // Member details are copied only when exactly one member row has this name and
                    // target id. With none or several matches, the row falls back to empty group
                    // and kind, cannot be selected, and is labelled as a test node.
                    var matches = primaryMembers[(target.Name, target.Id)].ToArray();
                    var current = matches.Length == 1 ? matches[0] : null;
                    var row = new NodeItem(target.Name, current?.Group ?? string.Empty, current?.Kind ?? string.Empty,
                        target.DelayMs, current?.IsSelected == true, target.IsTesting)
                    {
                        TargetId = target.Id,
                        VisibleName = TargetLabel(target),
                        IsChained = target.IsChained,
                        CanSelect = current?.CanSelect == true,
                        CanPinCurrentExit = current?.CanPinCurrentExit == true,
                        IsOfflineSelection = current?.IsOfflineSelection == true,
                        RawDelayMs = target.RawDelayMs,
                        DelayDivisor = target.DelayDivisor,
                        IsLatencyStale = target.IsLatencyStale,
                        Detail = string.Join("  ·  ", new[]
                        {
                            NodeGroupPresentation.ProtocolLabel(target.Protocol, target.Name, string.Empty),
                            current is null ? L.T("测试节点") : string.Empty
                        }.Where(text => text.Length > 0))
                    };
                    // Reuse the previous row instance when the rebuilt record is equal to it, so
                    // unchanged rows keep their object identity.
                    if (oldInventory.TryGetValue(RowIdentity(row), out var existing) && existing == row) row = existing;
                    // The reused instance is stored, so the map key matches the row object
                    // actually returned.
                    nodeRowTargets[row] = target;
                    return row;
                })
                .ToArray();
        }

        /// <summary>
        /// Picks one of four detail strings for a nested group: one for a group-option kind, one
        /// when no selected leaf is found, and otherwise a connected or disconnected prefix
        /// followed by the first item of the leaf.
        /// </summary>
        static string NestedGroupDetail(NodeGroupItem group, ClientSnapshot state)
        {
            var kind = NodeGroupPresentation.Normalize(group.Kind);
            var leaf = state.NodeGrouping is { } grouping
                ? NodeGroupPresentation.SelectedLeaf(group, grouping.Groups)
                : null;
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
        /// A target with a provider shows it on a second line under the name.
        /// </summary>
        static string TargetLabel(NodeInventoryTarget target) =>
            target.Provider is null ? target.Name : $"{target.Name}\n{target.Provider}";

        /// <summary>
        /// Runs a rebuild first, then reports whether the row equals one from that build.
        /// </summary>
        internal bool IsCurrentNodeRow(NodeItem row)
        {
            PrepareNodeRows();
            return nodeRowTargets.ContainsKey(row);
        }

        /// <summary>
        /// Editing needs a non-nested row from the current build with a non-null target that is
        /// either chained or, outside managed state, raw-editable.
        /// </summary>
        internal bool CanEditNodeRow(NodeItem row)
        {
            PrepareNodeRows();
            return !row.IsNestedGroup && nodeRowTargets.TryGetValue(row, out var target) &&
                   target is { IsChained: var chained, CanEditRaw: var editable } && (chained || (!State.IsManaged && editable));
        }

        /// <summary>
        /// All conditions must hold, including an inventory revision and a phase of Disconnected,
        /// Connected or Faulted; MixMode blocks selection.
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

        /// <summary>
        /// Returns null unless the row is selectable now, is not a pinned selection while
        /// connected, and has a manual kind.
        /// </summary>
        internal ClientRequest? NodeSelectionRequest(NodeItem row)
        {
            if (!CanChooseNode || !IsCurrentNodeRow(row) || !row.CanSelect ||
                (row.IsPinnedSelection && State.Phase == ConnectionPhase.Connected) ||
                !NodeGroupPresentation.IsManual(row.Kind)) return null;
            // The snapshot here is non-null because IsCurrentNodeRow has just rebuilt; expected
            // values come from the snapshot the rows were built from, not from a later State, and
            // SingleOrDefault throws if two profiles share the id.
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

        /// <summary>
        /// Starts with the overall inventory error text, then adds each provider that is unresolved
        /// or has a status, as name, separator and status; empty parts are dropped before joining.
        /// </summary>
        public string NodeInventoryStatus => string.Join(StringTable.MainStatusJoiner, new[]
        {
            ClientStateDisplay.NodeInventory(State.NodeInventoryError)
        }.Concat(State.NodeInventoryProviders.Where(p => !p.IsResolved || p.Status.Length > 0)
            .Select(p => p.Name + StringTable.SettingsProfilePickerSeparator +
                         ClientStateDisplay.NodeInventory(p.Status))).Where(x => !string.IsNullOrEmpty(x)));

        /// <summary>
        /// Checks run in order: showing all members or no primary group, then a mode other than
        /// ProxyMode, then the row-based test.
        /// </summary>
        public string NodeInventoryViewHint
        {
            get
            {
                if (ShowAllGroupMembers || NodeGroupView?.Primary == null)
                    return L.T(StringTable.ProfileNodeInventoryShowingAllHint);
                if (State.Settings.Mode != ClientSettings.ProxyMode)
                    return StringTable.ProfileNodeInventoryNoHint;
                PrepareNodeRows();
                // The hidden-services hint shows only when some non-system member cannot be
                // selected and the primary group has no non-system manual member.
                if (!memberRows.Any(n => !n.CanSelect && !NodeGroupPresentation.IsSystemMember(n.Name)) ||
                    NodeGroupPresentation.GlobalManualMembers(NodeGroupView.Primary, State.NodeGrouping.Groups)
                        .Any(n => !NodeGroupPresentation.IsSystemMember(n)))
                    return StringTable.ProfileNodeInventoryNoHint;
                return L.T(StringTable.SettingsProfilePickerServicesHiddenHint);
            }
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, the group type title is tested only for nested
        /// groups that exist in the grouping, and the protocol only for rows with a recorded
        /// non-null target.
        /// </summary>
        private bool MatchesNodeMember(NodeItem node) =>
            Matches(node.Name, NodeSearch) || Matches(node.DisplayName, NodeSearch) ||
            Matches(node.Detail, NodeSearch) ||
            node.IsNestedGroup && State.NodeGrouping?.Groups.FirstOrDefault(x => x.Name == node.Name) is { } nested &&
            Matches(NodeGroupPresentation.TypeTitle(nested.Kind), NodeSearch) ||
            nodeRowTargets.TryGetValue(node, out var target) && target != null && Matches(target.Protocol, NodeSearch);

        /// <summary>
        /// Empty-list text is suppressed when there is no primary group, all members are shown or a
        /// search is active; otherwise an inventory status yields the empty message with that
        /// status, else the no-match message.
        /// </summary>
        string? NodeGroupEmptyText =>
            NodeGroupView?.Primary == null ||
            ShowAllGroupMembers ||
            !string.IsNullOrWhiteSpace(NodeSearch)
                ? null
                : NodeGroupView.Primary.InventoryStatus is { Length: > 0 } status
                    ? L.T(StringTable.ProfileNodeInventoryEmpty) + ClientStateDisplay.NodeInventory(status)
                    : L.T(StringTable.ProfileNodeInventoryNoMatching);

        /// <summary>
        /// Builds panel content straight from State, without the cached rows.
        /// </summary>
        internal QuickPanelContent QuickPanel(string? requestedGroup, bool sorted, int page) =>
            QuickPanelContent.Create(State, requestedGroup, sorted, page);

        /// <summary>
        /// Needs a group and a scope that still matches State and has both revisions.
        /// </summary>
        internal ClientRequest? QuickPanelSelectionRequest(QuickPanelRow row)
        {
            if (!CanChooseNode || !row.CanSelect || row.Group.Length == 0 || !row.Scope.Matches(State) ||
                row.Scope.ProfileRevision.Length == 0 || row.Scope.InventoryRevision.Length == 0)
                return null;
            // Checks against freshly computed picker rows; taking two is enough to tell exactly
            // one match from several.
            var members = GlobalNodePicker.Rows(State)
                .Where(item => item.Name == row.Name && item.Group == row.Group).Take(2).ToArray();
            // Rejects a missing or duplicated member, one that cannot be selected, a non-manual
            // kind, or a pinned selection while connected.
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

        /// <summary>
        /// Returns null for zero or more than MaximumTestTargets ids, when testing is not allowed,
        /// or when any visible row's scope no longer matches State.
        /// </summary>
        internal ClientRequest? QuickPanelTestRequest(QuickPanelContent content)
        {
            var ids = content.TestTargetIds.ToArray();
            if (!CanTestLatency || ids.Length is < 1 or > MaximumTestTargets ||
                content.VisibleRows.Any(row => !row.Scope.Matches(State))) return null;
            // The expected revisions are captured from State now, after the visible rows were
            // checked against it.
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

        /// <summary>
        /// The refresh flag picks both the permission checked and the action sent: source update or
        /// plain inventory load.
        /// </summary>
        internal ClientRequest? NodeInventoryRequest(bool refresh)
        {
            var scope = QuickPanelScope.Capture(State);
            if (!(refresh ? CanRefreshNodeSources : CanLoadNodeInventory) || scope.ProfileRevision.Length == 0 ||
                scope.InventoryRevision.Length == 0) return null;
            // A refresh also requires at least one HTTP node source.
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
