/*
 * Serves a single local client over a named pipe, pushing snapshot bytes to it and passing each
 * byte it sends back to the registered callback. ListenAsync accepts connections in a loop. For
 * each connection it makes a one-slot queue that drops the older item, so Update leaves just the
 * newest snapshot waiting. When either direction ends, the connection is torn down and the same
 * pipe waits again. Dispose cancels the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Channels;
using static Dordator.Shared.DesktopTrayIcon;

namespace Dordator.Client.UI;

internal sealed class DesktopTraySession(Func<byte[]> snapshot, Action<bool> registered) : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
	private Channel<byte[]>? updates;
	private NamedPipeServerStream? listener;

	/// <summary>
	/// Returns false while no client is connected, because updates is null then.
	/// </summary>
	internal bool Update() => updates?.Writer.TryWrite(snapshot()) == true;

    internal async Task ListenAsync()
    {
        var token = lifetime.Token;
        try
		{
			using var identity = WindowsIdentity.GetCurrent();
			var rules = new PipeSecurity();
			// Network logons are denied, and the current user gets full control.
			rules.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
			rules.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
			// FirstPipeInstance makes creation fail if the pipe name already exists.
			using var first = NamedPipeServerStreamAcl.Create(ChannelName(), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, rules);
			listener = first;
            while (!token.IsCancellationRequested)
            {
                await first.WaitForConnectionAsync(token);
				using var stream = CancellationTokenSource.CreateLinkedTokenSource(token);
				var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
				updates = queue;
				// Queues an initial snapshot as soon as a client connects.
				Update();
				var writing = WriteAsync(first, queue.Reader, stream.Token);
				var reading = ReadAsync(first, stream.Token);
				// A write failure or the client closing its end finishes the connection.
				await Task.WhenAny(writing, reading);
				// Cleared first so that later Update calls return false.
				updates = null;
				queue.Writer.TryComplete();
				stream.Cancel();
                try
                {
					await Task.WhenAll(writing, reading);
				}
				catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
                if (!token.IsCancellationRequested)
                {
                    // Skipped on shutdown, because Dispose disposes the pipe.
                    first.Disconnect();
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException or ObjectDisposedException) { }
		finally
		{
			updates = null;
			listener = null;
		}
	}

	private static async Task WriteAsync(Stream pipe, ChannelReader<byte[]> queue, CancellationToken token)
	{
		await foreach (var body in queue.ReadAllAsync(token))
		{
			await pipe.WriteAsync(body, token);
		}
	}

	private async Task ReadAsync(Stream pipe, CancellationToken token)
	{
		var message = new byte[1];
		// Each byte is one flag, where 1 means true and any other value means false; a zero-length
		// read ends the loop.
		while (await pipe.ReadAsync(message, token) == 1)
		{
			registered(message[0] == 1);
		}
	}

	public void Dispose()
    {
        lifetime.Cancel();
        // Disposing the pipe also interrupts a pending wait or read.
        listener?.Dispose();
		lifetime.Dispose();
	}
}
