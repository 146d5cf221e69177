using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

/// <summary>
/// Thrown when the exchange fails after the connection was made, so the request may already have
/// reached the server.
/// </summary>
internal sealed class LocalAutomationUncertainException() : IOException(nameof(LocalAutomationUncertainException));

internal static class LocalAutomationPipeClient
{
    internal static Task<LocalAutomationResponse> SendAsync(LocalAutomationRequest request, CancellationToken ct = default) => SendAsync(LocalAutomationPeer.PipeName, LocalAutomationPeer.ProductExecutable, request, ct);

    /// <summary>
    /// A connect timeout becomes LocalAutomationUnavailableException, which startup treats as the
    /// cue to launch the peer. Errors while writing or reading become
    /// LocalAutomationUncertainException.
    /// </summary>
    internal static async Task<LocalAutomationResponse> SendAsync(string name, string executable, LocalAutomationRequest request, CancellationToken ct = default)
    {
        request = request.Validate();
        using NamedPipeClientStream pipe = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification);
        // Only the 400 ms timeout is mapped; cancellation through ct propagates as
        // OperationCanceledException.
        try { await pipe.ConnectAsync(400, ct); } catch (TimeoutException) { throw new LocalAutomationUnavailableException(); }
        // Server verification happens before any request bytes are written.
        LocalAutomationPeer.VerifyServer(pipe, executable);
        ct.ThrowIfCancellationRequested();
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 4 s budget covers both the write and the read.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            await LocalAutomationProtocol.WriteAsync(pipe, request, timeout.Token);
            return await LocalAutomationProtocol.ReadAsync<LocalAutomationResponse>(pipe, timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or JsonException or ArgumentException) { throw new LocalAutomationUncertainException(); }
    }
}

public sealed record AutomationCommand(AutomationCommandKind Kind, string? Mode = null, string? ProfileId = null, string? Group = null, string? Node = null)
{
    public string ToUri() => "vpnhood://" + Kind switch { AutomationCommandKind.Connect => "connect", AutomationCommandKind.Disconnect => "disconnect", AutomationCommandKind.Panel => "panel", AutomationCommandKind.Mode => "mode?mode=" + Uri.EscapeDataString(Mode ?? ""), AutomationCommandKind.Profile => "profile?id=" + Uri.EscapeDataString(ProfileId ?? ""), AutomationCommandKind.Select => "select?group=" + Uri.EscapeDataString(Group ?? "") + "&node=" + Uri.EscapeDataString(Node ?? ""), _ => throw new InvalidDataException() };
    /// <summary>
    /// Shows only the kind, not the mode, profile id, group or node values.
    /// </summary>
    public override string ToString() => $"Dordator automation request: {Kind}";
}

internal static class LocalAutomationStartup
{
    /// <summary>
    /// The probe sends a Panel request with no arguments.
    /// </summary>
    internal static Task<LocalAutomationResponse> RunAsync(LocalAutomationRequest request, CancellationToken ct = default) => RunAsync(request, _ => LocalAutomationPipeClient.SendAsync(new LocalAutomationRequest(LocalAutomationRequest.PanelCommand, []), _), LocalAutomationPipeClient.SendAsync, LaunchAsync, ct);

    /// <summary>
    /// Each loop probes the peer. An Ok=false response is returned at once, Ready=true ends
    /// polling, and anything else waits 100 ms. For example, Unavailable triggers a launch, then
    /// Ready=false leads to a wait, then Ready=true proceeds. Other probe exceptions, including
    /// uncertain ones, end the call.
    /// </summary>
    internal static async Task<LocalAutomationResponse> RunAsync(LocalAutomationRequest request, Func<CancellationToken, Task<LocalAutomationResponse>> probe, Func<LocalAutomationRequest, CancellationToken, Task<LocalAutomationResponse>> send, Func<CancellationToken, Task> launch, CancellationToken ct, TimeSpan? timeout = null)
    {
        request = request.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(12));
        bool launched = false;
        LocalAutomationResponse? first = null;
        try
        {
            while (true)
            {
                CancellationToken token = deadline.Token;
                token.ThrowIfCancellationRequested();
                // Reset each pass so a thrown probe never leaves an older non-ready response in
                // first.
                first = null; bool unavailable = false;
                try { first = await probe(deadline.Token); }
                catch (LocalAutomationUnavailableException) { unavailable = true; }
                // The launched flag starts the process at most once per call; later unavailable
                // probes just keep polling.
                if (unavailable && !launched) { launched = true; await launch(deadline.Token); }
                if (first is { Ok: false }) return first;
                if (first is { Ready: true }) break;
                await Task.Delay(100, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return LocalAutomationResponse.Failure("Panel is still starting", unknown: false); }
        // first is non-null here, because the loop exits only through the Ready break, and a Panel
        // request reuses it without a second send.
        if (request.Command == LocalAutomationRequest.PanelCommand) return first;
        // Sent with ct rather than the deadline, so the 12 s budget covers only startup.
        return await send(request, ct);
    }

    /// <summary>
    /// Returns the client executable in directory after checking that cliPath is that directory's
    /// Dordator.Client.exe. The executable, the CLI and the Dordator.Client.dll assembly must all
    /// exist and must not be reparse points.
    /// </summary>
    internal static string ResolveLaunchTarget(string cliPath, string directory)
    {
        string cli = Path.GetFullPath(cliPath), root = Path.GetFullPath(directory);
        var target = Dordator.Shared.ClientExecutable.InDirectory(root);
        var app = Path.Combine(root, "Dordator.Client.dll");
        // The CLI must be the Dordator.Client.exe in this directory, and the target and app
        // assembly must exist beside it.
        if (!LocalAutomationPeer.SamePath(cli, Path.Combine(root, "Dordator.Client.exe")) || !File.Exists(cli) || !File.Exists(target) || !File.Exists(app)) throw new InvalidDataException("Peer launch validation failed");
        foreach (string item in new[] { cli, target, app }) if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Peer reparse rejected");
        // Walks from root up to the filesystem root; a reparse point at any level rejects the
        // launch.
        for (var parent = new DirectoryInfo(root); parent != null; parent = parent.Parent) if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Peer ancestor rejected");
        // GetAssemblyName reads metadata without loading the assembly, and throws if the file is
        // not a managed assembly.
        if (AssemblyName.GetAssemblyName(app).Name != "Dordator.Client") throw new InvalidDataException("Peer assembly identity failed");
        return target;
    }

    private static Task LaunchAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null ProcessPath becomes an empty string, which makes Path.GetFullPath throw
        // ArgumentException.
        var target = ResolveLaunchTarget(Environment.ProcessPath ?? "", AppContext.BaseDirectory);
        ProcessStartInfo startInfo = new(target) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = AppContext.BaseDirectory };
        // Disposing the Process object only releases the handle; the started process keeps
        // running, and the probe loop finds out when it is ready.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Peer launch failed");
        return Task.CompletedTask;
    }
}

public static class AutomationCommandParser
{
    /// <summary>
    /// The encoder emits no BOM and throws on invalid UTF-16 such as lone surrogates, which Parse
    /// turns into Invalid().
    /// </summary>
    public const int MaximumBytes = 8192; private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    public static AutomationCommand Parse(string input)
    {
        try { if (input.Length == 0 || Utf8.GetByteCount(input) > MaximumBytes) throw Invalid(); }
        catch (System.Text.EncoderFallbackException) { throw Invalid(); }
        // Rejects any control or whitespace character, backslash or '#'. The scheme prefix is
        // matched case-insensitively.
        if (input.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || input.IndexOfAny(['\\', '#']) >= 0 || !input.StartsWith("vpnhood://", StringComparison.OrdinalIgnoreCase)) throw Invalid();
        string rest = input["vpnhood://".Length..]; int question = rest.IndexOf('?');
        string path = question < 0 ? rest : rest[..question]; if (path.EndsWith('/')) path = path[..^1];
        if (path.Length == 0 || path.Any(c => !char.IsAsciiLetter(c))) throw Invalid();
        Dictionary<string, string> parameters = new(StringComparer.Ordinal);
        // Needs the exact key set: an extra parameter fails even if all required ones exist.
        bool Required(string[] keys) => parameters.Count == keys.Length && keys.All(parameters.ContainsKey);
        string Value(string key) => parameters[key];
        static bool Mode(string value) => value is "rule" or "global" or "direct";
        // Each pair needs a non-empty key before '=', so "&&" or a trailing '&' fails. Duplicate
        // decoded keys and decoded values with control characters are rejected.
        if (question >= 0) foreach (string pair in rest[(question + 1)..].Split('&')) { int equal = pair.IndexOf('='); if (equal <= 0) throw Invalid(); try { var key = ImportActivationParser.Decode(pair[..equal]); var value = ImportActivationParser.Decode(pair[(equal + 1)..]); if (value.Any(char.IsControl) || !parameters.TryAdd(key, value)) throw Invalid(); } catch (Exception ex) when (ex is InvalidDataException or System.Text.EncoderFallbackException) { throw Invalid(); } }
        // Only the path is lowercased; parameter keys stay case-sensitive.
        path = path.ToLowerInvariant();
        if (path == "connect" && Required([])) return new(AutomationCommandKind.Connect);
        if (path == "disconnect" && Required([])) return new(AutomationCommandKind.Disconnect);
        if (path == "panel" && Required([])) return new(AutomationCommandKind.Panel);
        // Mode values must be exactly the lowercase rule, global or direct.
        if (path == "mode" && Required(["mode"]) && Mode(Value("mode"))) return new(AutomationCommandKind.Mode, Value("mode"));
        if (path == "profile" && Required(["id"]) && TryProfileId(Value("id"), out string id)) return new(AutomationCommandKind.Profile, ProfileId: id);
        // Re-checks the size after re-escaping, because escaping can push a command under the
        // input limit past 8192 bytes.
        if (path == "select" && Required(["group", "node"]) && Label(Value("group")) && Label(Value("node"))) { var command = new AutomationCommand(AutomationCommandKind.Select, Group: Value("group"), Node: Value("node")); if (Utf8.GetByteCount(command.ToUri()) > MaximumBytes) throw Invalid(); return command; }
        throw Invalid();
    }
    internal static bool TryProfileId(string value, out string id)
    {
        // Hyphenated or plain 32-digit GUIDs are normalized to the lowercase "N" form.
        id = ""; if (Guid.TryParseExact(value, "D", out Guid guid) || Guid.TryParseExact(value, "N", out guid)) { id = guid.ToString("N"); return true; }
        // 72 characters means "profile:" plus 64 hex digits; the whole value is lowercased.
        if (value.Length == 72 && value.StartsWith("profile:", StringComparison.Ordinal) && value.AsSpan(8).IndexOfAnyExcept("0123456789abcdefABCDEF".AsSpan()) < 0) { id = value.ToLowerInvariant(); return true; }
        return false;
    }
    /// <summary>
    /// A group or node label must be non-blank and at most 512 characters.
    /// </summary>
    private static bool Label(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 512;
    private static InvalidDataException Invalid() => new("invalid loopback automation command");
}
