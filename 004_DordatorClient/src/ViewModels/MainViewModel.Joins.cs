using System.ComponentModel;
using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

/// <summary>
/// Names that the view model's files read under other names than those they are set under, and
/// the source texts its status labels take.
/// </summary>
public sealed partial class MainViewModel
{
    // The backing of IsRefreshingLanguage; the NodeSearchScopeChanged handlers.
    private bool isRefreshingLanguage;
    private Action? nodeSearchScopeChanged;

    private const string ConnectionCountKey = "{0} connections";
    private const string UpdateVersionKey = "Version {0} is available";
    private const string UpdateStatusKey = "Up to date";
    private const string DnsListenerIssueKey = "DNS on {0} is not listening: {1}";
    private const string DnsListenerIssueMissingBothKey = "TCP and UDP";
    private const string DnsListenerIssueMissingTcpKey = "TCP";
    private const string DnsListenerIssueMissingUdpKey = "UDP";
    private const string SubscriptionStatusKey = "No subscription";
    private const string SubscriptionIdleKey = "No usage data";

    /// <summary>True while the nodes page (page 1) is shown.</summary>
    public bool SelectedNodePage => SelectedPage == 1;

    /// <summary>The glyph shown beside the message line.</summary>
    public string MessageGlyph => HasMessage ? "✓" : "";

    /// <summary>Refreshes the whole state, as the account profile refresh asks.</summary>
    public Task<bool> RunAsync() => RunAsync(new ClientRequest(ClientAction.Refresh));

    /// <summary>A geo resource request for the current account, profile and geo revision.</summary>
    private ClientRequest LoadGeoDescriptor(ClientAction action) => new(action)
    {
        Id = State.ProfileId,
        ExpectedAccountIdentity = State.AutomationAccountIdentity,
        ExpectedProfileRevision = State.Profiles.FirstOrDefault(p => p.Id == State.ProfileId)?.Revision,
        ExpectedGeoRevision = State.GeoResources?.Revision,
        Settings = State.Settings
    };

    /// <summary>Whether an account is signed in; the records panel watches it by this name.</summary>
    public bool IsAuthenticated => State.IsAuthenticated;
}

/// <summary>Source texts of the view model's own failures.</summary>
internal static class ClientTexts
{
    internal const string ConnectionContextChanged = "The connection changed meanwhile; check it and try again.";
    internal const string ConnectionStopContextChanged = "The connection changed while it was being stopped.";
    internal const string ConnectionStopFailed = "The connection could not be stopped; try again.";
    internal const string NodeSourceRefreshFailed = "The node sources could not be updated.";
    internal const string ProfileRefreshFailed = "The profile could not be updated.";
}
