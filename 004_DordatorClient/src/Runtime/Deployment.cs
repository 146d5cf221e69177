using Dordator.Shared;
using Microsoft.Win32;

namespace Dordator.Client.Runtime;

/// <summary>The client's installation-wide choices for this user.</summary>
internal static class Deployment
{
    private static string ClientKey => @"Software\" + DesktopUi.AppName;

    /// <summary>Records whether updates install automatically; false when it can't be recorded.</summary>
    internal static bool ApplyUpdatePolicy(bool automatic)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(ClientKey, true);
            key.SetValue("AutomaticUpdate", automatic ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }
}
