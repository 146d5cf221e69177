/*
 * Immutable record pairing an Id with an AccountIdentity string, compared by value.
 */
namespace Dordator.Client.UI;

public sealed record DepositContextItem(string Id, string AccountIdentity);
