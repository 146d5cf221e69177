namespace Dordator.Client.Runtime;

/// <summary>Whether the stored preferences are locked against this user, and by whom.</summary>
internal enum PreferenceLockConflict
{
    None,
    User,
    Unknown
}

/// <summary>What a startup repair of a locked preference found: the lock's password (empty when it
/// did not verify) and whether the preference is settled.</summary>
internal sealed record WindowsManagedPreferenceRepair(string Password, bool Settled);
