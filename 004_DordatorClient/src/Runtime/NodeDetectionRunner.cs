/*
 * Runs one node detection at a time. A request is checked and handed to a background worker, which
 * verifies the bundled helper's SHA-256, makes a private per-run directory, loads the script
 * through the store, writes the encoded request to an input file and starts the helper with that
 * file's path. The worker reads the helper's structured events from its output under one deadline,
 * then runs CleanupAsync whatever the outcome. Cleanup terminates and disposes the child, drains
 * the reader, closes the input, commits the store and deletes the helper directory, in that order.
 * The lock guards the run-slot fields, a semaphore serializes cleanup, and a cleanup that stops
 * part way sets NeedsCleanup, which blocks new runs until StopAsync completes it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// 节点体验检测 handler 的带 timeout 单飞执行边界。它独占缓存事务、helper、stdin/stdout、
/// 取消、终止和等待退出；调用方只能串行传入一个已缓存的脚本引用，不能取得或复用 helper 句柄。
/// </summary>
internal sealed class NodeDetectionRunner : INodeDetectionRunner, IAsyncDisposable, IQuickPanelCancellationTarget
{
    /// <summary>
    /// Root holding one subdirectory per run, named "m" plus the run id in "N" format; DeleteHelper
    /// only deletes under a path whose grandparent is exactly this value.
    /// </summary>
    private readonly string directory;
    private readonly NodeDetectionStore store;
    /// <summary>
    /// Called with executable path, working directory and argument list; the returned child is what
    /// cleanup terminates, waits for and disposes.
    /// </summary>
    private readonly Func<string, string, IReadOnlyList<string>, IChild> start;
    /// <summary>
    /// The disposable it returns is kept in image for the whole run and released only at the
    /// ReleaseOwner stage of cleanup.
    /// </summary>
    private readonly Func<CancellationToken, Task<IDisposable>> verify;
    /// <summary>
    /// When set, replaces the deadline computed from the request's timeout.
    /// </summary>
    private readonly TimeSpan? executionBudget;
    /// <summary>
    /// Guards activeRun, activeCancellation, activeRunId, stopping and disposed; cleanup state is
    /// covered by cleanupGate instead.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Lets only one CleanupAsync proceed at a time, so the worker's own cleanup and a StopAsync
    /// retry never tear down the same child or directory together.
    /// </summary>
    private readonly SemaphoreSlim cleanupGate = new(1);
    private CancellationTokenSource? activeCancellation;
    private CancellationTokenSource? readCancellation;
    private Task<NodeDetectionRunResult>? activeRun;
    private Guid activeRunId;
    private Task? reader;
    private IChild? child;
    private IDisposable? image;
    private FileStream? input;
    private NodeDetectionLoadedScript? loaded;
    private string? helperDirectory;
    /// <summary>
    /// These three flags let a repeated cleanup resume: childExited skips terminate and wait,
    /// childDisposed skips a second Dispose, startAttempted with no child marks a start that threw.
    /// </summary>
    private bool startAttempted;
    private bool childExited;
    private bool childDisposed;
    private bool disposed;
    /// <summary>
    /// Count of StopAsync calls in progress; RunAsync refuses to start while it is above zero.
    /// </summary>
    private int stopping;
    /// <summary>
    /// Written under cleanupGate rather than sync, so volatile keeps the NeedsCleanup read in
    /// RunAsync current.
    /// </summary>
    private volatile bool needsCleanup;

    /// <summary>指示是否仍需回收已确认运行终态之后的资源；该状态只允许 StopAsync 终止。</summary>
    public bool NeedsCleanup => needsCleanup;

    /// <summary>
    /// Shared by hash verification and by the start call, so the verified file and the started file
    /// have the same path.
    /// </summary>
    private static string HelperPath =>
        Path.Combine(InstallationLayout.NativeDirectory, NodeDetectionFiles.HelperBinary);
    /// <summary>
    /// The runner as the controller creates it: its store under the same directory, the bundled
    /// helper started as a native child, and the helper's hash checked before each run.
    /// </summary>
    internal NodeDetectionRunner(string directory)
        : this(directory, new NodeDetectionStore(directory),
            (executable, workingDirectory, arguments) => new NativeChild(RewriteChild.Start(executable, workingDirectory, arguments)),
            VerifyHelperAsync)
    {
    }

    /// <summary>创建仅供 runtime 构造的检测执行器。</summary>
    internal NodeDetectionRunner(string directory, NodeDetectionStore store,
        Func<string, string, IReadOnlyList<string>, IChild> start,
        Func<CancellationToken, Task<IDisposable>> verify,
        TimeSpan? executionBudget = null)
    {
        // Resolved to a full path so it compares exactly against DirectoryInfo.FullName in
        // DeleteHelper.
        this.directory = Path.Combine(Path.GetFullPath(directory), "node-detection-runs");
        this.store = store;
        this.start = start;
        this.verify = verify;
        this.executionBudget = executionBudget;
    }

    /// <summary>运行一个已验证请求，并按顺序转发 helper 的结构化事件。</summary>
    public Task<NodeDetectionRunResult> RunAsync(NodeDetectionRunRequest request,
        Action<NodeDetectionEvent> onEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(onEvent);
        NodeDetectionProtocol.ValidateRequest(request);
        ct.ThrowIfCancellationRequested();
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A non-null helperDirectory means an earlier run's cleanup never released its
            // directory, which rejects a new run just like an active run or a stop in progress.
            if (activeRun is { IsCompleted: false } || stopping != 0 || NeedsCleanup || helperDirectory != null)
                throw new InvalidOperationException("An earlier node detection run owns its private staging directory; stop it before starting another run.");
            // Linked to the caller's token so the caller, CancelRun or StopAsync can each cancel
            // the worker through this one source.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            activeCancellation = cancellation;
            activeRunId = request.RunId;
            // The worker runs only up to its first yield before returning, so activeRun is
            // assigned while still inside the lock and StopAsync always sees it.
            return activeRun = RunCoreAsync(request, onEvent, cancellation);
        }
    }

    /// <summary>Cancels the running run when it is the one with this id.</summary>
    public void CancelRun(Guid runId)
    {
        lock (sync)
        {
            // An id from a finished or different run is ignored rather than cancelling the current
            // one.
            if (activeRun is { IsCompleted: false } && activeRunId == runId) activeCancellation?.Cancel();
        }
    }

    private async Task<NodeDetectionRunResult> RunCoreAsync(NodeDetectionRunRequest request,
        Action<NodeDetectionEvent> onEvent, CancellationTokenSource cancellation)
    {
        // The synchronous RunAsync pre-checks existing state and then enters this worker.
        // This boundary guarantees dispose/stop cannot reenter or deadlock the same thread.
        await Task.Yield();
        // Errors are recorded here instead of thrown so cleanup always runs before the caller sees
        // an outcome.
        Exception? failure = null;
        NodeDetectionRunResult? result = null;
        try
        {
            IChild current;
            var ct = cancellation.Token;
            ct.ThrowIfCancellationRequested();
            store.Acquire();
            // With the default verifier this is the helper file itself, opened read-only with
            // FileShare.Read, so no writer can open it until cleanup releases it.
            image = await verify(ct);
            // For example a run id printed in "N" format gives "m" followed by 32 hex digits, the
            // exact shape DeleteHelper later re-parses.
            var runDirectory = Path.Combine(directory, $"{"m"}{request.RunId:N}");
            // The run directory is created private to this user and must not be a reparse point.
            NodeDetectionStore.CreatePrivateDirectory(runDirectory);
            NodeDetectionStore.RejectReparse(runDirectory);
            if (!Directory.Exists(runDirectory))
                throw new InvalidOperationException("Node detection run directory is missing.");
            var helper = Path.Combine(runDirectory, NodeDetectionFiles.HelperDirectory);
            // A run id whose helper directory survives from earlier fails here instead of reusing
            // leftover contents.
            if (Path.Exists(helper))
                throw new InvalidOperationException("Node detection helper directory already exists.");
            NodeDetectionStore.CreatePrivateDirectory(helper);
            // Recorded right after creation so any later failure still makes cleanup commit and
            // delete it.
            helperDirectory = helper;
            // Reset per run because a completed cleanup does not clear childExited or
            // childDisposed.
            startAttempted = false;
            childExited = false;
            childDisposed = false;
            loaded = await store.LoadScriptAsync(request.ScriptInput, ct);
            // Successful cache restoration is not controller success by itself. Report it only
            // before declaring the bounded helper attempted; the child still terminates below.
            cancellation.Token.ThrowIfCancellationRequested();
            onEvent(new NodeDetectionEvent(NodeDetectionEventKind.CachedScript, JsonSerializer.SerializeToElement(loaded.UsedCache)));
            await store.StageStoreAsync(helper, ct);
            // The encoded frame holds the script source; it is zeroed in the finally below once
            // written, whether or not the write succeeded.
            var frame = NodeDetectionProtocol.Encode(request, loaded.Source, loaded.SourceUrl,
                Path.Combine(helper, "info-downloads"));
            try
            {
                // Create a private process-local copy.
                var snapshot = Path.Combine(helper, NodeDetectionFiles.Input);
                // CreateNew fails if the file already exists, and FileShare.None keeps others out
                // while it is written.
                await using (var writeOnly = new FileStream(snapshot, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
                {
                    await writeOnly.WriteAsync(frame, ct);
                    await writeOnly.FlushAsync(ct);
                    // FlushAsync only empties the stream's buffer; the flushToDisk call pushes the
                    // data through the OS cache before the helper reads it.
                    writeOnly.Flush(flushToDisk: true);
                }
                NodeDetectionStore.RejectReparse(snapshot);
                // Kept open with FileShare.Read until the CloseInput cleanup stage, so the helper
                // can read the file while no one can open it for writing.
                input = new FileStream(snapshot, FileMode.Open, FileAccess.Read, FileShare.Read,
                    8192, FileOptions.Asynchronous);
            }
            finally { CryptographicOperations.ZeroMemory(frame); }
            ct.ThrowIfCancellationRequested();
            // Set before start so that if start throws, child stays null and cleanup reports a
            // process that may exist without a handle; only the ReleaseOwner stage clears this
            // flag.
            startAttempted = true;
            // Arguments are the run command, the input file path, "-" and this process's id in
            // invariant digits.
            child = start(HelperPath, helper,
                new[] { NodeDetectionFiles.RunCommand, Path.Combine(helper, NodeDetectionFiles.Input), "-", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) });
            // The caller's timeout starts after a consumed request and a started helper. Its
            // single authoritative deadline covers stdio, exit and terminal validation together.
            readCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCancellation.CancelAfter(executionBudget
                ?? TimeSpan.FromSeconds(NodeDetectionProtocol.Budget(request.TimeoutSeconds) + 3));
            var reading = new NodeDetectionProtocol(onEvent);
            current = child;
            var readToken = readCancellation.Token;
            // Linked to ct, so both the deadline and any caller cancellation terminate the child;
            // errors from Terminate are swallowed inside the callback.
            using (readToken.Register(() => { try { current.Terminate(); } catch (Exception) { } }))
            {
                try
                {
                    // Kept in a field so cleanup can still drain this read if the run ends early.
                    this.reader = reading.ReadAsync(current.Output, readCancellation.Token);
                    // WaitAsync lets the deadline end this wait even if the reader itself does not
                    // stop.
                    await this.reader.WaitAsync(readCancellation.Token);
                    await current.WaitForExitAsync(readCancellation.Token);
                    childExited = true;
                    // An exit that raced a cancellation still counts as cancelled or timed out,
                    // not as success.
                    ct.ThrowIfCancellationRequested();
                    readToken.ThrowIfCancellationRequested();
                    // Success needs all three: exit code 0, no error event and a parsed result.
                    if (current.ExitCode != 0 || reading.HasError || reading.Result is not { } value)
                        throw NodeDetectionProtocol.Invalid("Node detection helper reported failure.");
                    // JsonElement.Clone detaches the value from the document the protocol parsed
                    // it from.
                    result = new NodeDetectionRunResult(value.Clone(), loaded.UsedCache);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Cancellation not coming from the run's own token can only be the read
                    // deadline, so it is reported as a timeout.
                    throw new TimeoutException("Node detection helper timed out.");
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { failure = new OperationCanceledException(cancellation.Token); }
        catch (Exception exception) when (exception is InvalidDataException or TimeoutException)
        { failure = exception; }
        catch (Exception)
        { failure = new InvalidOperationException("Node detection helper failed."); }
        // Synchronous resource disposal is deliberately outside the cleanup gate. The helper
        // and storage are made unreachable/terminated before any cancellation-token
        // registration can block waiting for this queued continuation to drain.
        try { readCancellation?.Cancel(); } catch (Exception) { }
        // Always finish bounded cleanup before exposing success or a captured diagnostic.
        try { await CleanupAsync(CancellationToken.None); }
        catch (CleanupException exception)
        { failure = failure == null ? exception : new CleanupException(exception.Message, exception.Observation, failure); }
        // By here failure holds a cancellation, an InvalidDataException or TimeoutException as
        // thrown, or a generic InvalidOperationException for anything else, possibly wrapped as
        // the inner exception of a cleanup failure. The slot is cleared only if it still holds
        // this run's source.
        lock (sync)
        {
            if (ReferenceEquals(activeCancellation, cancellation)) activeCancellation = null;
            cancellation.Dispose();
        }
        // ExceptionDispatchInfo keeps the original stack trace of the recorded failure.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result ?? throw NodeDetectionProtocol.Invalid("Node detection helper returned no result.");
    }

    /// <summary>请求当前执行尽快取消/终止，并等待其 owner 释放资源。</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        Task<NodeDetectionRunResult>? run;
        CancellationTokenSource? cancellation;
        // Incrementing under the lock makes RunAsync reject new runs for the whole stop.
        lock (sync) { stopping++; cancellation = activeCancellation; run = activeRun; }
        try
        {
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { /* Dispose may have released it after activeRun ended. */ }
            if (run != null)
            {
                // Only cancellation of the caller's own token escapes; the run's failure was
                // already given to its caller.
                try { await run.WaitAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { /* Run already reported its own failure. */ }
            }
            // After the run's own cleanup this is a retry: with nothing left it just clears
            // needsCleanup, otherwise it resumes at the first unfinished stage.
            await CleanupAsync(ct);
        }
        finally { lock (sync) stopping--; }
    }

    /// <summary>释放执行器并等待自己拥有的执行完成。</summary>
    public async ValueTask DisposeAsync()
    {
        // Set first so RunAsync throws ObjectDisposedException while the stop below is in
        // progress.
        lock (sync) disposed = true;
        // Dispose is infrastructure fail-closed cleanup, not a caller-cancellable wait. Its
        // cleanup requests stay bounded by the child's wait-for-exit timeout.
        await StopAsync(CancellationToken.None);
        store.Dispose();
        // A cleanup failure may leave an owner flag for StopAsync, but callers have no API
        // left to repeat it after Dispose.
    }

    /// <summary>运行所有must的清理，并保留已确认的子进程退出状态。</summary>
    private async Task CleanupAsync(CancellationToken ct)
    {
        // StopAsync's token can cancel this wait; the worker passes none.
        await cleanupGate.WaitAsync(ct);
        // Tracks the last step reached so a failure can report where teardown stopped.
        var stage = CleanupStage.Owner;
        try
        {
            // A start that threw leaves no handle to terminate, so cleanup cannot proceed past
            // this point.
            if (startAttempted && child == null) { needsCleanup = true; throw CleanupFailure(); }
            var current = child;
            if (current != null)
            {
                if (!childExited)
                {
                    stage = CleanupStage.Terminate;
                    current.Terminate();
                    stage = CleanupStage.WaitExit;
                    using var exitCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Bounds the wait for exit to five seconds beyond any caller cancellation.
                    exitCancellation.CancelAfter(TimeSpan.FromSeconds(5));
                    await current.WaitForExitAsync(exitCancellation.Token);
                    childExited = true;
                }
                stage = CleanupStage.DisposeChild;
                if (!childDisposed)
                {
                    current.Dispose();
                    childDisposed = true;
                }
            }
            var pendingReader = this.reader;
            if (pendingReader != null)
            {
                stage = CleanupStage.DrainReader;
                // A reader still running after one second surfaces as a DrainReader failure; a
                // reader that finished, even faulted, is accepted and its exception read so it is
                // not left unobserved.
                try { await pendingReader.WaitAsync(TimeSpan.FromSeconds(1), ct); }
                catch (Exception) when (pendingReader.IsCompleted)
                { _ = pendingReader.Exception; }
            }
            stage = CleanupStage.CloseInput;
            input?.Dispose(); input = null;
            var extracted = helperDirectory;
            if (extracted != null)
            {
                stage = CleanupStage.CommitStore;
                // Commit comes before delete so the store can act on the helper directory before
                // its contents are removed; loaded is null if the run failed before loading.
                await store.CommitAsync(extracted, loaded);
                stage = CleanupStage.DeleteHelper;
                DeleteHelper(extracted);
            }
            stage = CleanupStage.ReleaseOwner;
            helperDirectory = null;
            this.child = null;
            this.reader = null;
            // The verified helper handle is released only here, after the child is gone.
            startAttempted = false; image?.Dispose(); image = null;
            readCancellation?.Dispose(); readCancellation = null;
            // The store returns only a transient disposable buffer. Zero it only after every
            // cache/helper cleanup attempt has finished, including interrupted retries.
            if (loaded?.PendingCache is { } pendingCache) CryptographicOperations.ZeroMemory(pendingCache);
            loaded = null;
            // Reached only when every stage completed, making the runner usable for a new run.
            needsCleanup = false;
        }
        catch (Exception exception)
        {
            // Any interrupted teardown leaves an owned subset; mark it even when that subset
            // is zero so the same runner rejects peers.
            needsCleanup = true;
            // The observation records the stage reached, the error's type name and HResult, and
            // whether exit, disposal and reader completion were confirmed.
            throw new CleanupException(CleanupFailure().Message, new CleanupObservation(
                stage,
                exception.GetType().Name,
                exception.HResult,
                childExited,
                childDisposed,
                reader?.IsCompleted ?? false), null);
        }
        finally { cleanupGate.Release(); }
    }

    /// <summary>删除helper和缓存acquisition，且不遍历任何unknown子树。</summary>
    private void DeleteHelper(string path)
    {
        // Reject a reparse before enumerating either children or entry attributes so a hostile
        // directory cannot induce traversal of an attacker-selected target.
        var parent = Directory.GetParent(path);
        // The path must be <directory>/m<32 hex digits>/<helper name>; for example a parent named
        // "mabc" or one under another root fails before anything is enumerated.
        if (Path.GetFileName(path) != NodeDetectionFiles.HelperDirectory || parent == null
            || parent.Parent?.FullName != directory
            || !parent.Name.StartsWith("m", StringComparison.Ordinal)
            || !Guid.TryParseExact(parent.Name[1..], "N", out _)) throw CleanupFailure();
        NodeDetectionStore.RejectReparse(path);
        // Only the top level is listed here; subdirectories are listed one at a time below after
        // their own checks.
        var entries = new DirectoryInfo(path).EnumerateFileSystemInfos().ToArray();
        // The store's staging directory is checked on its own below, so it is set aside first; a
        // reparse point of that name stays among the entries and fails the check.
        var staging = entries.OfType<DirectoryInfo>().FirstOrDefault(e => e.Name == ".node-detection" && (e.Attributes & FileAttributes.ReparsePoint) == 0);
        entries = entries.Where(e => e != staging).ToArray();
        // What remains may be only the input file and the info-downloads directory; an extra file,
        // a reparse point or a file named like the downloads directory fails.
        if (entries.Length > 2 || entries.Any(e => (e.Attributes & FileAttributes.ReparsePoint) != 0
            || (e.Name != NodeDetectionFiles.Input || e is not FileInfo) && (e.Name != "info-downloads" || e is not DirectoryInfo))) throw CleanupFailure();
        // The staging directory holds at most the staged map file.
        var staged = staging?.EnumerateFileSystemInfos().Take(2).ToArray() ?? [];
        if (staged.Length > 1 || staged.Any(e => e is not FileInfo || (e.Attributes & FileAttributes.ReparsePoint) != 0
            || e.Name != "required-js.json")) throw CleanupFailure();
        var downloads = Path.Combine(path, "info-downloads");
        var files = Array.Empty<FileInfo>();
        if (Directory.Exists(downloads))
        {
            // Taking 33 detects more than 32 entries without listing them all; each must be a
            // plain file named "body" or starting with "part-".
            var downloadEntries = new DirectoryInfo(downloads).EnumerateFileSystemInfos().Take(33).ToArray();
            if (downloadEntries.Length > 32 || downloadEntries.Any(e => e is not FileInfo
                || (e.Attributes & FileAttributes.ReparsePoint) != 0
                || (e.Name != "body" && !e.Name.StartsWith("part-", StringComparison.Ordinal))))
                throw CleanupFailure();
            files = downloadEntries.Cast<FileInfo>().ToArray();
        }
        // Files go first so each non-recursive Directory.Delete below fails if anything unexpected
        // appeared after the checks.
        foreach (var file in files.Concat(staged.Cast<FileInfo>())) file.Delete();
        staging?.Delete();
        if (Directory.Exists(downloads))
            // Empty means no child survived above; reserved child types were checked first.
            Directory.Delete(downloads);
        foreach (var file in entries.OfType<FileInfo>()) file.Delete();
        // Only the helper directory is removed; its "m" run directory stays in place.
        Directory.Delete(path);
    }

    /// <summary>按内嵌清单校验 helper 的 SHA-256，并返回保持打开的只读句柄。</summary>
    private static async Task<IDisposable> VerifyHelperAsync(CancellationToken ct)
    {
        // The helper path itself must not be a reparse point before it is opened and hashed.
        NodeDetectionStore.RejectReparse(HelperPath);
        using var stream = typeof(NodeDetectionRunner).Assembly.GetManifestResourceStream("dordator-node-detector");
        if (stream == null) throw NodeDetectionProtocol.Invalid("Node detection helper resource is missing.");
        // The embedded manifest must be 64 to 256 bytes, leaving room for whitespace around the
        // hex digest.
        if (stream.Length is < 64 or > 256) throw NodeDetectionProtocol.Invalid("Node detection helper manifest is malformed.");
        using var reader = new StreamReader(stream, System.Text.Encoding.ASCII);
        var expected = (await reader.ReadToEndAsync(ct)).Trim();
        // After trimming, exactly 64 hex characters, the 32 bytes of a SHA-256 digest.
        if (expected.Length != 64 || expected.Any(c => !char.IsAsciiHexDigit(c)))
            throw NodeDetectionProtocol.Invalid("Node detection helper manifest is malformed.");
        // The same handle that is hashed is returned on success, so the checked file stays open
        // read-only for the run.
        var actual = new FileStream(HelperPath, FileMode.Open,
            FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous);
        try
        {
            var hash = await SHA256.HashDataAsync(actual, ct);
            // FixedTimeEquals compares the digests in time independent of where they first differ.
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(expected)))
                throw NodeDetectionProtocol.Invalid("Node detection helper SHA-256 verification failed.");
            return actual;
        }
        catch
        {
            // On any failure the handle is closed here, because the caller never receives it.
            actual.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The message separates a start that threw, leaving a possibly running process without a
    /// handle, from an ordinary incomplete teardown.
    /// </summary>
    private IOException CleanupFailure() => new IOException(
        startAttempted && child == null
            ? "Node detection helper may own a process that could not be controlled."
            : "Node detection cleanup did not complete.");

    /// <summary>清理边界逐阶段记录的诊断事实，不包含token或局部对象。</summary>
    internal enum CleanupStage
    {
        /// <summary>
        /// Owner is the stage before any step, including the check for a start that left no child
        /// handle.
        /// </summary>
        Owner,
        Terminate,
        WaitExit,
        DisposeChild,
        DrainReader,
        CloseInput,
        CommitStore,
        DeleteHelper,
        ReleaseOwner
    }

    /// <summary>每次清理尝试执行到的明确阶段及其有界失败特征。</summary>
    internal sealed record CleanupObservation(CleanupStage Stage, string ErrorType,
        int ErrorHResult, bool ExitConfirmed, bool ChildDisposed, bool ReaderCompleted);

    /// <summary>携带阶段观察的清理失败；不包含token、Process、ResourceLease或请求正文。</summary>
    internal sealed class CleanupException : IOException
    {
        /// <summary>创建带有阶段观察的清理失败。</summary>
        public CleanupException(string message, CleanupObservation observation,
            Exception? priorRunFailure = null) : base(message, priorRunFailure)
        {
            // Carries the stage facts so a caller can tell where teardown stopped; the prior run
            // failure, if any, is the inner exception.
            Observation = observation;
        }

        internal CleanupObservation Observation { get; }
    }

    /// <summary>
    /// Output is the helper's output stream read by the protocol; Terminate can also be called from
    /// the deadline's token callback while other calls are in progress.
    /// </summary>
    internal interface IChild : IDisposable
    {
        Stream Output { get; }
        int ExitCode { get; }
        Task WaitForExitAsync(CancellationToken ct);
        void Terminate();
    }

    private sealed class NativeChild(RewriteChild process) : IChild
    {
        public Stream Output => process.Output.BaseStream;
        public int ExitCode => process.Process.ExitCode;
        public Task WaitForExitAsync(CancellationToken ct) =>
            process.WaitForExitAsync(Timeout.InfiniteTimeSpan, ct);
        public void Terminate() => process.Terminate();
        public void Dispose() => process.Dispose();
    }
}
