namespace Dordator.Client.Backend;

/// <summary>The signed-in user as the panel reads it at once: the account and its subscription.</summary>
internal sealed record AuthenticatedUserSnapshot(PanelAccount Account, PanelSubscription Subscription);
