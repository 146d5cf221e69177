/*
 * Tags each detection event with one of six kinds, from progress to cached script.
 */
namespace Dordator.Client.Runtime;

internal enum NodeDetectionEventKind
{
    Progress = 0,
    Log = 1,
    Result = 2,
    Error = 3,
    Notification = 4,
    CachedScript = 5,
}
