/*
 * Serves commands to the running client over a local named pipe, one connection at a time. The
 * constructor refuses to start unless the current process path matches the expected executable,
 * then creates the pipe and starts a listen loop. For each connection the loop checks the client
 * against the session's SID, reads one request and passes it to the supplied callback. It then
 * writes the callback's response and waits for the client to send a byte or close before
 * disconnecting. Stop ends the loop and disposes the pipe, DisposeAsync also awaits the loop, and
 * the records define how requests are checked and how responses look.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

sealed class LocalAutomationPipeServer : IAsyncDisposable
{
    readonly NamedPipeServerStream pipe;
    readonly string sid;
    /// <summary>
    /// The running loop, kept so DisposeAsync can wait for any connection in progress to finish.
    /// </summary>
    readonly Task listener;
    readonly CancellationTokenSource stopping = new();
    readonly Func<LocalAutomationRequest, CancellationToken, Task<LocalAutomationResponse>> receive;
    /// <summary>
    /// Zero until Stop first runs, then set atomically to one so later calls return at once.
    /// </summary>
    int stopped;

    internal LocalAutomationPipeServer(
        Func<LocalAutomationRequest, CancellationToken, Task<LocalAutomationResponse>> receive)
        : this(LocalAutomationPeer.PipeName, LocalAutomationPeer.ProductExecutable, receive)
    {
    }

    internal LocalAutomationPipeServer(
        string name,
        string executable,
        Func<LocalAutomationRequest, CancellationToken, Task<LocalAutomationResponse>> receive)
    {
        if (!ClientExecutable.Matches(Environment.ProcessPath, executable))
            throw new UnauthorizedAccessException("client-pipe");
        sid = LocalAutomationPeer.Sid;
        this.receive = receive;
        pipe = LocalAutomationPeer.CreateServer(name);
        // Starting here means the pipe serves requests as soon as the object exists, with no
        // separate start call.
        listener = ListenAsync();
    }

    async Task ListenAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            var connected = false;
            CancellationTokenSource? duration = null;
            // The exception filter lets the listed errors end only this connection; any other
            // exception leaves the loop and faults listener, which DisposeAsync then rethrows.
            try
            {
                await pipe.WaitForConnectionAsync(stopping.Token);
                connected = true;
                duration = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                // Every connection gets three seconds from connect to the final read, so a stalled
                // client is cut off instead of holding the single pipe.
                duration.CancelAfter(TimeSpan.FromSeconds(3));
                // A mismatch throws UnauthorizedAccessException, caught below, so the connection
                // is dropped before any request bytes are read.
                LocalAutomationPeer.VerifyClient(pipe, sid);
                var request = await LocalAutomationProtocol.ReadAsync<LocalAutomationRequest>(
                    pipe, duration.Token);
                // The identity is checked again after the read, once the client has sent its
                // request.
                LocalAutomationPeer.VerifyImpersonatedClient(pipe, sid);
                duration.Token.ThrowIfCancellationRequested();
                // WaitAsync holds the callback to the deadline even if it ignores the token.
                var response = await receive(request, duration.Token)
                    .WaitAsync(duration.Token);
                await LocalAutomationProtocol.WriteAsync(pipe, response, duration.Token);
                var ignored = new byte[1];
                // This read returns when the client sends a byte or closes its end, so Disconnect
                // does not cut off the response before the client has read it.
                await pipe.ReadAsync(ignored, duration.Token);
            }
            catch (Exception error) when (
                error is IOException or InvalidDataException or UnauthorizedAccessException
                    or OperationCanceledException or JsonException or ArgumentException or ObjectDisposedException)
            {
            }
            finally
            {
                duration?.Dispose();
                // The pipe is reset only after a real connection and only while running; once Stop
                // has disposed it there is nothing to reset.
                if (!stopping.IsCancellationRequested && connected)
                {
                    try { pipe.Disconnect(); }
                    catch (Exception error) when (error is IOException or ObjectDisposedException) { }
                }
            }
        }
    }

    internal void Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        stopping.Cancel();
        // Cancelling first means the loop's finally sees the stop and skips Disconnect on the
        // disposed pipe.
        pipe.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        // The token source is disposed even if the loop faulted.
        try { await listener.ConfigureAwait(false); }
        finally { stopping.Dispose(); }
    }
}

sealed record LocalAutomationRequest(string Command, string[] Args)
{
    /// <summary>The command that shows the panel; startup probes readiness with it.</summary>
    internal const string PanelCommand = "panel";

    /// <summary>The switch before an automation link that the system hands to the client.</summary>
    internal const string ProtocolArgument = "--automation";

    /// <summary>
    /// The first argument is the command and the rest are its arguments, so ["mode", "x"] gives
    /// Command "mode" and Args ["x"].
    /// </summary>
    internal static LocalAutomationRequest FromArguments(string[] args)
    {
        if (args.Length == 0) throw Invalid();
        return new LocalAutomationRequest(args[0], args[1..]).Validate();
    }

    /// <summary>
    /// Rejects null or control-character arguments, and ping or desktop with any argument. An
    /// import is checked by Activation and anything else by Automation, whose results serve only to
    /// throw. The returned copy holds a new Args array, so later changes to the caller's array do
    /// not reach it.
    /// </summary>
    internal LocalAutomationRequest Validate() => Args is null ||
        Args.Any(x => x is null || x.Any(char.IsControl)) || Command is null ? throw Invalid() :
        Command is "ping" or "desktop" ? Args.Length == 0 ? this with { Args = [.. Args] } : throw Invalid() : (Command == ImportCommand ? Activation() : (object)Automation(), this).Item2 with { Args = [.. Args] };

    /// <summary>The command that hands a start's import to the running client.</summary>
    internal const string ImportCommand = "import";

    /// <summary>
    /// An import as the pipe carries it: its kind, its value and, if it has one, its suggested
    /// name, the last two percent-encoded so that no argument holds a control character.
    /// </summary>
    internal static LocalAutomationRequest Import(ImportActivation activation) => new(ImportCommand,
        activation.SuggestedName is { } name
            ? [activation.Kind.ToString(), Uri.EscapeDataString(activation.Value), Uri.EscapeDataString(name)]
            : [activation.Kind.ToString(), Uri.EscapeDataString(activation.Value)]);

    /// <summary>The import an import request carries, re-checked as an activation that arrives over the pipe.</summary>
    internal ImportActivation Activation() =>
        Command == ImportCommand && Args is [var kind, var value, ..] && Args.Length <= 3 && Enum.TryParse(kind, out ImportActivationKind parsed) && Enum.IsDefined(parsed)
            ? ImportActivationParser.Validate(new(parsed, ImportActivationParser.Decode(value), Args.Length == 3 ? ImportActivationParser.Decode(Args[2]) : null))
            : throw Invalid();

    /// <summary>
    /// Commands that act (connect, disconnect, mode, profile, select) run only while local
    /// automation is enabled; the probe, the panel and a handed-on import are always answered.
    /// </summary>
    internal bool Permitted(bool automationEnabled) =>
        automationEnabled || Command is "ping" or "desktop" or PanelCommand or ImportCommand;

    /// <summary>
    /// Each command is accepted only at its exact argument count, so ("mode", 0) throws. The result
    /// is turned into a link and parsed back, so it passes the same checks as an automation link.
    /// </summary>
    internal AutomationCommand Automation() => AutomationCommandParser.Parse(((Command, Args.Length) switch
    {
        ("connect", 0) => new AutomationCommand(AutomationCommandKind.Connect, null, null, null, null),
        ("disconnect", 0) => new AutomationCommand(AutomationCommandKind.Disconnect, null, null, null, null),
        ("panel", 0) => new AutomationCommand(AutomationCommandKind.Panel, null, null, null, null),
        ("mode", 1) => new AutomationCommand(AutomationCommandKind.Mode, Args[0], null, null, null),
        ("profile", 1) => new AutomationCommand(AutomationCommandKind.Profile, null, Args[0], null, null),
        ("select", 2) => new AutomationCommand(AutomationCommandKind.Select, null, null, Args[0], Args[1]),
        _ => throw Invalid()
    }).ToUri());

    /// <summary>
    /// A single exception type, which the listen loop's filter catches.
    /// </summary>
    static InvalidDataException Invalid() => new("local-automation-request");

    /// <summary>
    /// Prints only the type name, so a logged request shows no argument values.
    /// </summary>
    public override string ToString() => nameof(LocalAutomationRequest);
}

sealed record LocalAutomationResponse(
    bool Ok,
    string Message,
    bool Ready,
    bool Busy,
    string Phase,
    string? ProfileId,
    string? ProfileName,
    string? Mode,
    bool OutcomeUnknown = false)
{
    /// <summary>
    /// A failure reports not ready, not busy and phase "Disconnected"; unknown sets OutcomeUnknown.
    /// </summary>
    internal static LocalAutomationResponse Failure(string message, bool unknown = false) => new(
        false, message, false, false, "Disconnected", null, null, null, unknown);

    /// <summary>The probe's answer while the client starts: no failure, so a caller polls on until it is ready.</summary>
    internal static LocalAutomationResponse Starting { get; } = Failure("Panel is still starting") with { Ok = true };

    /// <summary>
    /// Prints only the type name, so a logged response shows none of its fields.
    /// </summary>
    public override string ToString() => nameof(LocalAutomationResponse);
}
