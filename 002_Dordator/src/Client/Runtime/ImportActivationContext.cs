/*
 * Declares enums with fixed integer values that name script notification actions, import
 * activation kinds and automation commands.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace Dordator.Client.Runtime;

public enum ScriptNotificationAction
{
    History = 0,
    Copy = 1,
    OpenLink = 2,
    ViewMedia = 3,
    LoadImage = 4
}

public enum ImportActivationKind
{
    Url = 0,
    Text = 1,
    File = 2,
    Automation = 3,
    ScriptNotification = 4
}

public enum AutomationCommandKind
{
    Connect = 0,
    Disconnect = 1,
    Panel = 2,
    Mode = 3,
    Profile = 4,
    Select = 5,

    // The tray menu names connecting and disconnecting by these names.
    Start = Connect,
    Stop = Disconnect
}
