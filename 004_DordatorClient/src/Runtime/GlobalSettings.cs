using Microsoft.Win32;

namespace Dordator.Client.Runtime;

/// <summary>Settings of the machine rather than of the user.</summary>
internal static class GlobalSettings
{
    /// <summary>The machine's id (Windows' MachineGuid); empty when it cannot be read.</summary>
    internal static string MachineId
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
    }
}
