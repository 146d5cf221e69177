using System.Security.Cryptography;
using System.Text;
using Dordator.Shared;
using Microsoft.Win32;

namespace Windows.Win32;

/// <summary>
/// The administrator's policies for the client (HKLM\SOFTWARE\Policies\&lt;app&gt;): the preference
/// lock entries and the lock's password, and the check of a lock token against that password.
/// </summary>
internal static class Windows
{
    private static string PolicyKey => @"SOFTWARE\Policies\" + DesktopUi.AppName;

    /// <summary>The lock entries (Locks) and the password (LockPassword); none when no policy is set.</summary>
    internal static string[]? TryReadAdministratorPolicies(out string? password)
    {
        password = null;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            if (key is null) return null;
            password = key.GetValue("LockPassword") as string;
            return key.GetValue("Locks") as string[];
        }
        catch (Exception error) when (error is global::System.Security.SecurityException or UnauthorizedAccessException or global::System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>A lock token verifies when it begins with the SHA-256 of the password.</summary>
    internal static bool VerifyWindowsManagedLockToken(byte[] token, string password)
    {
        byte[] expected = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        return token.Length >= expected.Length && CryptographicOperations.FixedTimeEquals(token.AsSpan(0, expected.Length), expected);
    }
}
