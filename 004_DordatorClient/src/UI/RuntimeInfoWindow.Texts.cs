using Dordator.Shared;

namespace Dordator.Client.UI;

internal static partial class AutomationSettingsWindow
{
    // Source texts of the automation settings dialog.
    private const string Title = "Local automation";
    private const string Detail = "Lets other programs on this computer control the client through its automation commands.";
    private const string Close = "Close";
    private const string Enable = "Allow local automation";
    private const string On = "Local automation is on.";
    private const string Off = "Local automation is off.";
    private const string Disabled = "Local automation is disabled.";
    private const string Busy = "The client is busy; try again in a moment.";
    private const string SaveFailed = "The setting could not be saved.";
    private const string PathLabel = "Automation command";
    private const string PathHelpTitle = "Using the command";
    private const string PathHelp = "Give this command to the program that automates the client.";
    // The path is shown as the command entry of a JSON tool configuration.
    private const string DllImportRule = "{ \"command\": \"";
    private const string DllImportClose = "\" }";

    private static class DordatorConstants
    {
        internal const string ExecutionClientFileName = ClientExecutable.FileName;
    }
}
