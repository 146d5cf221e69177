/*
 * Marks where a geo resource comes from; Local is zero, so it is the default.
 */
namespace Dordator.Client.Runtime;

public enum GeoResourceOrigin
{
    Local = 0,
    Remote = 1,
    DefaultRemote = 2,
}
