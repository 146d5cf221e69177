/*
 * Lists five ways an import can be activated, with fixed values from zero to four.
 */
namespace Dordator.Client.Runtime;

public enum ImportActivationKind
{
    Url = 0,
    Text = 1,
    File = 2,
    Automation = 3,
    ScriptNotification = 4,
}
