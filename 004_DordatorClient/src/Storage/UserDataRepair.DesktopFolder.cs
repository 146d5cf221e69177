namespace Dordator.Client.Storage;

internal static partial class UserDataRepair
{
    /// <summary>The desktop client's data folder: the active folder of the group with no name, so
    /// data that another Windows profile left unreadable moves the whole client on to a fresh one.</summary>
    internal static string DesktopDirectory(string directory) => Active(directory, string.Empty);
}
