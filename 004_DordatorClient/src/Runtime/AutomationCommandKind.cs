/*
 * Lists six automation command kinds with fixed integer values from zero to five.
 */
namespace Dordator.Client.Runtime;

public enum AutomationCommandKind
{
    Connect = 0,
    Disconnect = 1,
    Panel = 2,
    Mode = 3,
    Profile = 4,
    Select = 5,
}
