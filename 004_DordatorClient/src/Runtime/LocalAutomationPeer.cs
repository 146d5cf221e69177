using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The two ends of the local automation pipe: one pipe per signed-in user, which only that user
/// may open, served by this product's client and spoken to by processes of the same user.
/// </summary>
internal static class LocalAutomationPeer
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    /// <summary>The SID of the user this process runs as.</summary>
    internal static string Sid
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value ?? throw new UnauthorizedAccessException("client-pipe");
        }
    }

    /// <summary>The pipe carries the user's SID, so every user has a pipe of their own.</summary>
    internal static string PipeName => Product.PipeName + "-automation-" + Sid;

    /// <summary>The client executable of this installation, the only process that may serve the pipe.</summary>
    internal static string ProductExecutable => ClientExecutable.InDirectory(AppContext.BaseDirectory);

    /// <summary>One pipe instance that only the current user can open; network logons are refused.</summary>
    internal static NamedPipeServerStream CreateServer(string name)
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new(new SecurityIdentifier(Sid), PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, security);
    }

    /// <summary>The server must be this installation's client running as the same user.</summary>
    internal static void VerifyServer(NamedPipeClientStream pipe, string executable)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint process)
            || ProcessSid(process) != Sid || ProcessPath(process) is not { } path || !ClientExecutable.Matches(path, executable))
            throw new UnauthorizedAccessException("client-pipe");
    }

    /// <summary>The connecting process must run as the expected user.</summary>
    internal static void VerifyClient(NamedPipeServerStream pipe, string sid)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint process) || ProcessSid(process) != sid)
            throw new UnauthorizedAccessException("client-pipe");
    }

    /// <summary>The identity the client lends the pipe must be the expected user too.</summary>
    internal static void VerifyImpersonatedClient(NamedPipeServerStream pipe, string sid)
    {
        string? actual = null;
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            actual = identity.User?.Value;
        });
        if (actual != sid) throw new UnauthorizedAccessException("client-pipe");
    }

    internal static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static string? ProcessSid(uint processId)
    {
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token)) return null;
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value;
    }

    private static string? ProcessPath(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.MainModule?.FileName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
}

/// <summary>
/// Frames of the automation pipe: a 4-byte little-endian length, then that many bytes of UTF-8
/// JSON. Messages are small, so a frame over 64 KiB is refused.
/// </summary>
internal static class LocalAutomationProtocol
{
    internal const int MaximumBytes = 64 * 1024;

    /// <summary>The host of an automation URL that names the pipe itself, which no command may use.</summary>
    internal const string IpcScheme = "ipc";

    internal static async Task WriteAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        if (payload.Length > MaximumBytes) throw new InvalidDataException("local-automation-frame");
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaximumBytes) throw new InvalidDataException("local-automation-frame");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("local-automation-frame");
    }
}

/// <summary>Nothing listens on the automation pipe: the client is not running for this user.</summary>
internal sealed class LocalAutomationUnavailableException() : IOException(nameof(LocalAutomationUnavailableException));

/// <summary>How an import link reaches the client on its command line.</summary>
internal static class ImportActivationCodec
{
    /// <summary>The switch before a link that the system hands to the client.</summary>
    internal const string Argument = "--url";
}
