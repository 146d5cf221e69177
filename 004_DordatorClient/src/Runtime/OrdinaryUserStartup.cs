using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Dordator.Client.Runtime;

/// <summary>
/// Decides whether a start runs as the ordinary signed-in user: per-user steps write to that
/// user's hive and profile, so an elevated, impersonating or system token is refused.
/// </summary>
internal static class OrdinaryUserStartup
{
    private const int TokenElevation = 20;

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int kind, out int value, int length, out int returned);

    [DllImport("kernel32")]
    private static extern bool ProcessIdToSessionId(uint process, out uint session);

    [DllImport("kernel32")]
    private static extern uint GetCurrentProcessId();

    /// <summary>
    /// True when the token belongs to the expected user, is a primary (not impersonation) token,
    /// is not elevated and is not a system account.
    /// </summary>
    internal static bool IsOrdinarySameUser(SafeAccessTokenHandle token, SecurityIdentifier user)
    {
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        if (identity.User is not { } actual || actual != user
            || identity.ImpersonationLevel != TokenImpersonationLevel.None
            || identity.IsSystem || actual.IsWellKnown(WellKnownSidType.LocalServiceSid)
            || actual.IsWellKnown(WellKnownSidType.NetworkServiceSid))
            return false;
        if (!GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return elevated == 0;
    }

    /// <summary>
    /// True when this process runs as an ordinary user in an interactive session, not in the
    /// services session.
    /// </summary>
    internal static bool IsDesktopUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return Environment.UserInteractive && identity.User is { } user
            && ProcessIdToSessionId(GetCurrentProcessId(), out uint session) && session != 0
            && IsOrdinarySameUser(identity.AccessToken, user);
    }

    /// <summary>
    /// Runs the desktop user's uninstall cleanup when the argument asks for it and returns its exit
    /// code; returns null for any other argument.
    /// </summary>
    internal static int? RunUninstallCleanupForDesktop(string argument) =>
        CurrentUserUninstallCleanup.IsRequested([argument])
            ? CurrentUserUninstallCleanup.RunAsync(argument).GetAwaiter().GetResult()
            : null;
}
