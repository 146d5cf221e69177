using System.Security.Cryptography;
using Dordator.Shared;

namespace Dordator.Client.Storage;

/// <summary>Protects user data with DPAPI for the current Windows user.</summary>
internal static class Dpapi
{
    /// <summary>Protects when <paramref name="protect"/> is true, otherwise unprotects.</summary>
    internal static byte[] Transform(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

/// <summary>File naming of the per-scope credential files.</summary>
internal static class CryptoPolicy
{
    internal const string KindDevice = "device";
    internal const string KindSession = "session";
    internal const string GroupInfix = "-";
    internal const string Suffix = ".dat";
}

/// <summary>The signed-in user's data folder of the desktop client.</summary>
internal static class DesktopDataDirectory
{
    internal static string Current => InstallationLayout.LegacyUserDataDirectory;
}
