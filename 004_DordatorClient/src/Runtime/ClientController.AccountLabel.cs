using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

// The account name the held session is signed in as.
public sealed partial class ClientController
{
    /// <summary>
    /// The account name a session is signed in as (the e-mail the panel shows for the account,
    /// ApplyAccountPresentation), while it is the held session; null for any other session.
    /// </summary>
    private string? TryCurrentLabel(PanelSession session) =>
        ReferenceEquals(session, accountSession) && Snapshot.Email is { Length: > 0 } email ? email : null;
}
