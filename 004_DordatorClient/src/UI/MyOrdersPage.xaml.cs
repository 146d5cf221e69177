/*
 * Immutable order list row; CanCancel is false unless a caller passes true.
 */
namespace Dordator.Client.UI;

public sealed record OrderItem(string Id, string Title, string Amount, string Status, bool CanCancel = false);
