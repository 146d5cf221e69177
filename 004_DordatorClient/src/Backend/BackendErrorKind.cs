namespace Dordator.Client.Backend;

/// <summary>
/// Explicit values keep each kind's number fixed, so reordering members changes nothing stored or
/// compared.
/// </summary>
public enum BackendErrorKind
{
    Response = 0,
    Transport = 1,
    RateLimited = 2,
    SessionExpired = 3,
    Device = 4,
    IdentityMismatch = 5,
    DiscoveryUnavailable = 6,
    /// <summary>The panel refused the request for this account (HTTP 403).</summary>
    Forbidden = 7,
    /// <summary>The session no longer proves the account's access.</summary>
    SessionInvalid = 8,
}
