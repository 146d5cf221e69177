/*
 * Three subscription route kinds; System is zero, so it is the default value.
 */
namespace Dordator.Client.Runtime;

internal enum SubscriptionRouteKind
{
    System = 0,
    Direct = 1,
    Local = 2,
}
