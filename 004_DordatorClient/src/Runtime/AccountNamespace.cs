namespace Dordator.Client.Runtime;

/// <summary>
/// Prefixes that keep the provider-cache identities of managed accounts and of guest use apart,
/// so a guest's material never reads as an account's.
/// </summary>
internal static class AccountNamespace
{
    internal const string Managed = "managed";
    internal const string GuestMaterialScope = "guest";
}
