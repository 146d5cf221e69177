/*
 * Two checkout kinds; Url is first, so it is the enum's default value.
 */
using System.Windows;

namespace Dordator.Client.UI;

public enum CheckoutKind { Url, Qrcode }
