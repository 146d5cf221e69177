namespace Dordator.Client.Runtime;

/// <summary>
/// Retryable is distinct from Changed, so a failed read can be tried again rather than treated as a
/// change.
/// </summary>
internal enum SystemProxyObservation
{
    Unknown = 0,
    Active = 1,
    Changed = 2,
    Retryable = 3,
    /// <summary>The user's proxy setting is switched off.</summary>
    Inactive = 4,
}
