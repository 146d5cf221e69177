namespace Dordator.Client.UI;

/// <summary>
/// A plan type offered for purchase: its id and name, whether it may be renewed, its introductions
/// for everyone and for members, and a note shown beside it (none when null).
/// </summary>
public sealed record PurchasablePlanType(string Id, string Name, bool CanRenew, string GeneralIntro, string MemberIntro, string? Note);
