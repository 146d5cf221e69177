/*
 * Receives a fixed list of geo resources into a session directory, reading them either one after
 * another from a single shared input stream or, when built by FromLocal, from a separate stream
 * per descriptor. ReceiveIntoAsync may run only once. It signals ready, copies each resource into
 * a newly created file, calls the identity callback, then reopens every file and checks its
 * format, size and SHA-256 against the descriptor. If it fails after ready was signalled but
 * before all payload bytes arrived, the abort callback runs. AssertInstalledAsync later rehashes
 * files in another directory, and both methods open files through OpenOwnedResource.
 */
using System.Security.Cryptography;

using IOStream = System.IO.Stream;
using Dordator.Shared;

namespace Dordator.Service;

internal sealed class ServiceGeoInput(
    IReadOnlyList<GeoResourceDescriptor> resources,
    IOStream input,
    Func<CancellationToken, Task> ready,
    Action verifyIdentity,
    Action abort)
{
    private readonly IOStream input = input;
    private IReadOnlyDictionary<GeoResourceDescriptor, IOStream>? localInputs;
    private readonly Func<CancellationToken, Task> ready = ready;
    private readonly Action verifyIdentity = verifyIdentity;
    private readonly Action abort = abort;
    private bool started;

    internal IReadOnlyList<GeoResourceDescriptor> Resources { get; } =
        Array.AsReadOnly(GeoResourceTransfer.Validate(resources));
    internal bool ReadySent { get; private set; }
    internal bool PayloadComplete { get; private set; }

    /// <summary>
    /// Uses no-op callbacks and the null stream, because every resource is read from localInputs
    /// instead. The descriptor list and the dictionary keys come from the same inputs, and a
    /// duplicate descriptor makes ToDictionary throw.
    /// </summary>
    internal static ServiceGeoInput FromLocal(IReadOnlyList<GeoResourceInput> inputs) => new(
        [.. inputs.Select(i => i.Descriptor)],
        IOStream.Null,
        _ => Task.CompletedTask,
        () => { },
        () => { })
    {
        localInputs = inputs.ToDictionary(i => i.Descriptor, i => i.Content)
    };

    /// <summary>
    /// A null list never matches; otherwise the count, the order and each element must all agree.
    /// </summary>
    internal bool Matches(IReadOnlyList<GeoResourceDescriptor>? resources) =>
        resources is not null && Resources.SequenceEqual(resources);

    internal async Task ReceiveIntoAsync(string ownedSessionDirectory, CancellationToken ct)
    {
        // The flag is never reset, so a second call throws even when the first one failed.
        if (started) throw new InvalidOperationException(Msg.Messages.ServiceGeoInputStarted());
        started = true;
        try
        {
            ct.ThrowIfCancellationRequested();
            // Set before awaiting ready, so a failure or cancellation inside the ready callback
            // still leads to abort. Cancellation before this line does not.
            ReadySent = true;
            await ready(ct);

            foreach (var descriptor in Resources)
            {
                var file = Path.Combine(ownedSessionDirectory, GeoResourceTransfer.FileName(descriptor));
                FileStream? stream = null;
                Exception? failure = null;
                try
                {
                    // CreateNew throws if the file already exists, so an existing file is never
                    // overwritten.
                    stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    // The shared input is consumed in sequence, so resources must arrive in the
                    // same order as Resources.
                    await (localInputs?[descriptor] ?? input).CopyExactlyAsync(stream, descriptor.Size, ct);
                    await stream.FlushAsync(ct);
                }
                catch (Exception ex) { failure = ex; }
                // The file is closed before any failure is rethrown; Capture keeps the original
                // stack trace.
                if (stream is not null) await stream.DisposeAsync();
                if (failure is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
            // Set before verifyIdentity, so a failure in that callback or in the checks below does
            // not call abort.
            PayloadComplete = true;
            verifyIdentity();

            foreach (var descriptor in Resources)
            {
                ct.ThrowIfCancellationRequested();
                var file = Path.Combine(ownedSessionDirectory, GeoResourceTransfer.FileName(descriptor));
                FileStream? stream = null;
                Exception? failure = null;
                try
                {
                    stream = OpenOwnedResource(file, descriptor);
                    // The checked cast throws OverflowException for sizes above int.MaxValue, so
                    // each resource must fit in one array.
                    var bytes = new byte[checked((int)descriptor.Size)];
                    await stream.ReadExactlyAsync(bytes, ct);
                    var inspection = GeoResourceFormat.Inspect(bytes, descriptor.Kind);
                    if (inspection.Format != descriptor.Format || inspection.Size != descriptor.Size
                        || !inspection.Sha256.Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(Msg.Messages.GeoResourceIdentityMismatch());
                    ct.ThrowIfCancellationRequested();
                }
                catch (Exception ex) { failure = ex; }
                if (stream is not null) await stream.DisposeAsync();
                if (failure is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        catch
        {
            if (ReadySent && !PayloadComplete) abort();
            throw;
        }
    }

    internal async Task AssertInstalledAsync(string directory, CancellationToken ct)
    {
        foreach (var descriptor in Resources)
        {
            var path = Path.Combine(directory, GeoResourceTransfer.FileName(descriptor));
            // Only the digest is compared here because OpenOwnedResource has already checked the
            // length.
            await using var stream = OpenOwnedResource(path, descriptor);
            var digest = await SHA256.HashDataAsync(stream, ct);
            if (!Convert.ToHexString(digest).Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Msg.Messages.GeoResourceDigestMismatch());
        }
    }

    private static FileStream OpenOwnedResource(string path, GeoResourceDescriptor descriptor)
    {
        // GetAttributes throws if the path does not exist, so a missing file fails here.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException(Msg.Messages.GeoResourceReparsePoint());
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The length is checked only once, when the file is opened.
        if (stream.Length == descriptor.Size) return stream;
        stream.Dispose();
        throw new InvalidDataException(Msg.Messages.GeoResourceLengthMismatch());
    }
}
