using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Dordator.Service;

/// <summary>Who is at the other end of a service pipe, and whether that caller may be served.</summary>
internal static class PipeClientIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    /// <summary>
    /// The SID of the client process, read from the pipe handle before any request byte is read;
    /// null when it cannot be told.
    /// </summary>
    internal static string? GetSid(SafePipeHandle pipe)
    {
        if (!GetNamedPipeClientProcessId(pipe, out var processId)) return null;
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token)) return null;
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value;
    }

    /// <summary>A request is read from anyone while the service is free, and then only from its owner.</summary>
    internal static bool MayReadRequest(string? owner, string? sid) => owner is null || sid is not null && owner == sid;

    /// <summary>The identity seen after reading must be the one that opened the connection.</summary>
    internal static void VerifyAfterRead(string? expected, string? actual)
    {
        if (expected is null || actual != expected)
            throw new UnauthorizedAccessException("The pipe client identity changed while its request was read.");
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
}
