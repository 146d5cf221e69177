/*
 * Three checkout outcomes; Accepted is zero, so it is the default value.
 */
namespace Dordator.Client.UI;

public enum CheckoutKind
{
    Accepted = 0,
    PaymentLink = 1,
    QrContent = 2,
}
