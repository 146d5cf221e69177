/*
 * Immutable payment method choice holding an identifier, a display name and a fee label.
 */
namespace Dordator.Client.UI;

public sealed record PaymentMethodItem(string Id, string Name, string FeeLabel);
