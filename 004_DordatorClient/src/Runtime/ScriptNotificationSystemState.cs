/*
 * Whether the system allows notifications; Unknown is zero, so it is the default.
 */
namespace Dordator.Client.Runtime;

public enum ScriptNotificationSystemState
{
    Unknown = 0,
    Enabled = 1,
    DisabledByUser = 2,
    DisabledByPolicy = 3,
    Unavailable = 4,
}
