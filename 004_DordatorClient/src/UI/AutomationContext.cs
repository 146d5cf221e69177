/*
 * Validates an automation command against a client snapshot, produces the confirmation text, and
 * records the checked state as a SHA-256 fingerprint. Capture, or CaptureLocalSettings for a
 * settings change, must come first. Later snapshots are compared with Matches, and CreateRequest
 * or CreateStartAtLoginRequest build a request only while the fingerprint still matches, tagging
 * it with this context. A second fingerprint, used for disconnect, leaves out phase, stop-retry,
 * recovery and settings. Capture failures surface as InvalidOperationException with a localized
 * message.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

/// <summary>
/// Describes the exact client state evaluated before an automation mutation.
/// It lets local surfaces prove that a request was validated against the same
/// identity, selection, inventory revision, setting, and lifecycle as what the
/// confirmation showed, while changes outside the fingerprinted state do not invalidate it.
/// </summary>
public sealed class AutomationContext
{
    /// <summary>
    /// Null for a local settings context, which CreateRequest then rejects as unsupported.
    /// </summary>
    readonly AutomationCommand? command;
    readonly string fingerprint;
    readonly string stoppingFingerprint;
    /// <summary>
    /// Set only for a Profile command; it pulls the target profile into the fingerprint alongside
    /// the current one.
    /// </summary>
    readonly string? targetProfileId;
    public string Summary { get; }
    public string Detail { get; }
    /// <summary>The group an automation Select command names; null for other commands.</summary>
    internal string? Group => command?.Group;

    AutomationContext(ClientSnapshot state, AutomationCommand? command, string? targetProfileId, string summary, string detail)
    {
        // These fields must be set before the fingerprints are computed, since Fingerprint reads
        // command and targetProfileId.
        this.command = command; this.targetProfileId = targetProfileId; Summary = summary; Detail = detail;
        fingerprint = Fingerprint(state); stoppingFingerprint = Fingerprint(state, stoppingExecution: true);
    }

    internal static AutomationContext Capture(ClientSnapshot state, AutomationCommand command, bool hasPendingConnectionIntent = false)
    {
        // Round-trips the command through its URI form and the parser, so only what the parser
        // produces is validated and kept.
        command = AutomationCommandParser.Parse(command.ToUri());
        if (state.RecoveryWaiting && command.Kind != AutomationCommandKind.Disconnect)
            throw Invalid(L.T("confirmation.cancelled"));
        // A duplicated profile id makes SingleOrDefault throw InvalidOperationException, which is
        // reported like the other capture failures.
        var profile = state.Profiles.SingleOrDefault(x => x.Id == state.ProfileId);
        var busy = state.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting;
        string? targetProfileId = null, summary, detail;
        switch (command.Kind)
        {
            case AutomationCommandKind.Connect:
                if (state.NeedsStopRetry) throw Invalid(L.T("confirmation.stop_retry"));
                if (busy || state.Phase == ConnectionPhase.Connected) throw Invalid(L.T("confirmation.busy"));
                if (profile is null || profile.Revision.Length == 0) throw Invalid(L.T("confirmation.profile_missing"));
                summary = L.T("confirmation.connect"); detail = L.T("confirmation.target") + profile.Name + L.T("confirmation.mode_separator") + ModeLabel(state.Settings.Mode);
                break;
            case AutomationCommandKind.Disconnect:
                // Stop is refused only when fully disconnected with no stop retry, recovery wait
                // or pending connection intent.
                if (state.Phase == ConnectionPhase.Disconnected
                    && state.NeedsStopRetry != true && state.RecoveryWaiting != true && !hasPendingConnectionIntent) throw Invalid(L.T("confirmation.stop_unavailable"));
                summary = L.T("confirmation.disconnect"); detail = L.T("confirmation.target") + state.ProfileName;
                break;
            case AutomationCommandKind.Mode:
                if (busy) throw Invalid(L.T("confirmation.busy"));
                summary = L.T("confirmation.mode") + ModeLabel(command.Mode) + L.T("confirmation.to");
                detail = L.T("confirmation.current_mode") + ModeLabel(state.Settings.Mode) + (state.Phase == ConnectionPhase.Connected ? L.T("confirmation.mode_next") : L.T("confirmation.mode_reconnect"));
                break;
            case AutomationCommandKind.Profile:
                if (busy) throw Invalid(L.T("confirmation.busy"));
                // Profiles are matched by the parser's token for their id, not the raw id; zero or
                // several matches, or a missing revision, cancel.
                var matches = state.Profiles.Where(x => AutomationCommandParser.TryProfileId(x.Id, out var token) && token == command.ProfileId).ToArray();
                if (matches.Length != 1 || matches[0].Revision.Length == 0) throw Invalid(L.T("confirmation.cancelled"));
                var target = matches[0]; targetProfileId = target.Id;
                if (target.IsManaged && !state.IsAuthenticated) throw Invalid(L.T("confirmation.sign_in"));
                summary = L.T("confirmation.switch"); detail = L.T("confirmation.target") + target.Name + L.T("confirmation.switch_source") + target.Source + L.T("confirmation.switch_end");
                break;
            case AutomationCommandKind.Select:
                // Selection needs a live connection on a profile with a revision. The group must
                // be non-empty, contain only selector or urltest nodes, and hold exactly one node
                // with the requested name.
                if (state.Phase != ConnectionPhase.Connected || profile is null || profile.Revision.Length == 0)
                    throw Invalid(L.T("confirmation.selector_connection"));
                var nodesInGroup = state.Nodes.Where(x => x.Group == command.Group).ToArray();
                if (nodesInGroup.Length == 0 || nodesInGroup.Any(x => !IsSelector(x.Kind)) || nodesInGroup.Count(x => x.Name == command.Node) != 1)
                    throw Invalid(L.T("confirmation.target_state"));
                summary = L.T("confirmation.select");
                detail = L.T("confirmation.group") + command.Group + L.T("confirmation.node") + command.Node + L.T("confirmation.current_selection") + profile.Name;
                break;
            default: throw Invalid(L.T("confirmation.unsupported"));
        }
        // A managed current profile also needs sign-in for Connect and Select; for Profile, the
        // target was checked above.
        if (command.Kind is AutomationCommandKind.Connect or AutomationCommandKind.Select && profile?.IsManaged == true && !state.IsAuthenticated)
            throw Invalid(L.T("confirmation.sign_in"));
        return new(state, command, targetProfileId, summary, detail);
    }
    /// <summary>
    /// Has no command, so only CreateStartAtLoginRequest can turn it into a request; its
    /// fingerprint covers no nodes or inventory.
    /// </summary>
    internal static AutomationContext CaptureLocalSettings(ClientSnapshot state) =>
        new(state, null, null, L.T("confirmation.settings.title"), L.T("confirmation.settings.detail"));

    internal ClientRequest CreateStartAtLoginRequest(ClientSnapshot state, bool enabled)
    {
        // Rejects command contexts and any state change since capture, then copies the current
        // settings with only StartAtLogin changed.
        if (command is not null || !Matches(state)) throw Invalid(L.T("confirmation.cancelled"));
        return new ClientRequest(ClientAction.ApplySettings)
        {
            Settings = state.Settings with { StartAtLogin = enabled }, ExpectedAutomationContext = this
        };
    }

    /// <summary>
    /// Exact comparison: any change to the fingerprinted identity, profiles, phase, flags, settings
    /// or selector nodes makes this false.
    /// </summary>
    public bool Matches(ClientSnapshot state) => fingerprint == Fingerprint(state);
    /// <summary>For disconnect, lifecycle and settings changes are ignored; other commands require an exact match.</summary>
    public bool MatchesForExecution(ClientSnapshot state) => command?.Kind == AutomationCommandKind.Disconnect ? stoppingFingerprint == Fingerprint(state, stoppingExecution: true) : Matches(state);

    /// <summary>Builds a request only from the immutable values that were validated.</summary>
    internal ClientRequest CreateRequest(ClientSnapshot state)
    {
        // Because the state matched, values read from it here, such as settings, account identity
        // and revisions, equal those shown at capture.
        if (!Matches(state)) throw Invalid(L.T("confirmation.expired"));
        // A null command, from CaptureLocalSettings, falls to the default arm and throws.
        var request = command?.Kind switch
        {
            AutomationCommandKind.Connect => new ClientRequest(ClientAction.Connect),
            AutomationCommandKind.Disconnect => new ClientRequest(ClientAction.Disconnect),
            AutomationCommandKind.Mode => new ClientRequest(ClientAction.ApplySettings) { Settings = state.Settings with { Mode = command.Mode! } },
            AutomationCommandKind.Profile => new ClientRequest(ClientAction.SelectProfile) { Id = targetProfileId },
            AutomationCommandKind.Select => new ClientRequest(ClientAction.SelectNode)
            {
                Group = command.Group, Id = command.Node, ExpectedAccountIdentity = state.AutomationAccountIdentity,
                ExpectedProfileRevision = state.Profiles.FirstOrDefault(p => p.Id == state.ProfileId)?.Revision,
                ExpectedInventoryRevision = state.NodeInventoryRevision
            },
            _ => throw Invalid(L.T("confirmation.unsupported"))
        };
        return request with { ExpectedAutomationContext = this };
    }

    string Fingerprint(ClientSnapshot state, bool stoppingExecution = false)
    {
        // Only the current and target profiles count, sorted by ordinal Id so that list order
        // alone does not change the hash.
        var profiles = state.Profiles.Where(x => x.Id == state.ProfileId || x.Id == targetProfileId).OrderBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => new { x.Id, x.Name, x.Source, x.IsManaged, x.Revision }).ToArray();
        var selector = command?.Kind == AutomationCommandKind.Select;
        // Nodes are included only for Select and only from its group, sorted by name then kind,
        // with kind lowercased so its case does not matter.
        var nodes = selector ? state.Nodes.Where(x => x.Group == command!.Group).OrderBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.Kind, StringComparer.Ordinal)
            .Select(x => new { x.Name, x.Group, Kind = x.Kind.ToLowerInvariant(), x.IsSelected, x.IsChained, x.TargetId, x.CanSelect }).ToArray() : null;
        // For a stopping fingerprint, phase becomes Disconnected, both flags become false and
        // settings become null, so changes to them leave the hash unchanged.
        var snapshot = new { state.IsAuthenticated, state.IsGuest, state.Email, state.AutomationAccountIdentity, state.ProfileId, state.ProfileName, state.IsManaged,
            Phase = stoppingExecution ? ConnectionPhase.Disconnected : state.Phase, NeedsStopRetry = !stoppingExecution && state.NeedsStopRetry, RecoveryWaiting = !stoppingExecution && state.RecoveryWaiting,
            Settings = stoppingExecution ? null : state.Settings, Profiles = profiles, Nodes = nodes,
            InventoryRevision = selector ? state.NodeInventoryRevision : null };
        // The serialized JSON is hashed with SHA-256 and returned as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot)));
    }
    /// <summary>
    /// The comparison is case-insensitive, so "Selector" and "URLTEST" both count.
    /// </summary>
    static bool IsSelector(string kind) => kind.Equals("selector", StringComparison.OrdinalIgnoreCase) || kind.Equals("urltest", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// ModeTun shows the global label, ModeProxy the rule label, and any other value the direct
    /// label.
    /// </summary>
    static string ModeLabel(string mode) => mode == DordatorNaming.ModeTun ? L.T("mode.global") : mode == DordatorNaming.ModeProxy ? L.T("mode.rule") : L.T("mode.direct");
    static InvalidOperationException Invalid(string message) => new(message);
    /// <summary>
    /// Returns a fixed name, not the summary or fingerprints.
    /// </summary>
    public override string ToString() => "AutomationContext";
}
