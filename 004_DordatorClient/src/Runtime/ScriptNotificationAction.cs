/*
 * Lists the five actions a script notification offers, numbered from zero to four.
 */
namespace Dordator.Client.Runtime;

public enum ScriptNotificationAction
{
    History = 0,
    Copy = 1,
    OpenLink = 2,
    ViewMedia = 3,
    LoadImage = 4,
}
