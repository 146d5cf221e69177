/*
 * Nine attachment states with fixed values; NotLoaded is zero, so it is the default value.
 */
namespace Dordator.Client.Runtime;

public enum ScriptNotificationAttachmentStatus
{
    NotLoaded = 0,
    Loading = 1,
    Ready = 2,
    Cancelled = 3,
    Unavailable = 4,
    Failed = 5,
    Submitted = 6,
    Rejected = 7,
    Interrupted = 8,
}
