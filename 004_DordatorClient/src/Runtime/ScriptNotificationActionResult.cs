/*
 * Outcomes of a notification action: success and failure for copy, open and media, plus Invalid.
 */
namespace Dordator.Client.Runtime;

public enum ScriptNotificationActionResult
{
    Copied = 0,
    CopyFailed = 1,
    OpenRequested = 2,
    OpenFailed = 3,
    MediaOpenRequested = 4,
    MediaOpenFailed = 5,
    Invalid = 6,
}
