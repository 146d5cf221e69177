/*
 * Downloads each selected geo resource in order through a per-call HttpClient, follows redirects
 * by hand under address checks, enforces size limits and pairs each body with its inspection
 * result. Every running download registers an ownership task in a shared set. Operations abandoned
 * on cancellation go into a late-cleanup set, so responses, streams and buffers are disposed or
 * zeroed whenever those operations finish. DrainAsync waits on both sets for at most five seconds.
 * DisposeAsync marks the instance as stopping, cancels the lifetime token and drains, and any
 * DownloadAsync that starts afterwards is refused.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed class GeoResourceDownload : IAsyncDisposable
{
	/// <summary>
	/// Counts followed redirects: the request at redirect 10 may still succeed, but a redirect
	/// response at that point fails.
	/// </summary>
	internal const int MaximumRedirects = 10;
	/// <summary>
	/// Bounds the whole batch, not each source.
	/// </summary>
	internal static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(120);
	private readonly object ownershipLock = new();
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Ownership tasks of DownloadAsync calls in progress; guarded by ownershipLock like the fields
	/// below.
	/// </summary>
	private readonly HashSet<Task> active = [];
	/// <summary>
	/// Cleanups for operations that kept running after their awaiter was cancelled; an entry stays
	/// until its cleanup has succeeded.
	/// </summary>
	private readonly HashSet<LateCleanup> lateCleanup = [];
	private readonly Func<HttpMessageHandler>? handlerFactory;
	private readonly TimeProvider? clock;
	private bool stopping;

	public GeoResourceDownload(Func<HttpMessageHandler>? handlerFactory = null, TimeProvider? clock = null)
	{
		this.handlerFactory = handlerFactory;
		this.clock = clock;
	}

	internal bool NeedsCleanup
	{
		get
		{
			lock (ownershipLock) return active.Count != 0 || lateCleanup.Count != 0;
		}
	}

	/// <summary>
	/// Redirects are handled in SendAsync, so automatic redirects are off; MaxResponseHeadersLength
	/// is in kilobytes, and a drain size of 0 stops unread bodies from being drained for connection
	/// reuse.
	/// </summary>
	internal static SocketsHttpHandler CreateHandler() => new()
	{
		UseProxy = false, AllowAutoRedirect = false, UseCookies = false, Credentials = null, DefaultProxyCredentials = null,
		PreAuthenticate = false, ActivityHeadersPropagator = null, MaxResponseHeadersLength = 32, MaxResponseDrainSize = 0
	};

	internal async Task<GeoResourceDownloadBatch> DownloadAsync(IReadOnlyList<GeoResourceSource> selected, CancellationToken ct = default)
	{
		using var total = new CancellationTokenSource(TotalTimeout, clock ?? TimeProvider.System);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, total.Token, lifetime.Token);
		// Asynchronous continuations keep drain waiters from running inline inside the lock at the
		// finally block.
		TaskCompletionSource ownership = new(TaskCreationOptions.RunContinuationsAsynchronously);
		try
		{
			lock (ownershipLock)
			{
				if (stopping) throw new OperationCanceledException(lifetime.Token);
				active.Add(ownership.Task);
			}
			List<GeoResourceDownloadItem> items = [];
			var opened = false;
			try
			{
				// The client owns the handler, and the timeout is infinite because the linked
				// token does the timing.
				using var client = new HttpClient((handlerFactory ?? CreateHandler).Invoke(), true) { Timeout = Timeout.InfiniteTimeSpan, DefaultRequestVersion = HttpVersion.Version11, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
				// Failures before this point, such as a throwing handler factory, propagate
				// unchanged; later ones are wrapped below.
				opened = true;
				try
				{
					foreach (var source in selected)
					{
						using var response = await SendAsync(client, source.Address, linked.Token).ConfigureAwait(false);
						var content = await ReadAsync(response, GeoResourceFormat.MaximumBytes(source.Kind), linked.Token).ConfigureAwait(false);
						items.Add(new GeoResourceDownloadItem(source, content, GeoResourceFormat.Inspect(content, source.Kind)));
					}
				}
				catch
				{
					// The batch is never returned on failure, so the bytes fetched so far are wiped
					// here.
					try { foreach (var item in items) CryptographicOperations.ZeroMemory(item.Bytes); }
					catch { /* Keep the original transport failure visible. */ }
					throw;
				}
			}
			catch (OperationCanceledException before) when (opened)
			{
				// Caller cancellation surfaces as cancellation; a total timeout or disposal
				// becomes a timed-out IOException.
				ct.ThrowIfCancellationRequested(); throw new IOException(BaaLocalRuntime.DownloadTimedOutMessage(), before);
			}
			catch when (opened) { throw new IOException(BaaLocalRuntime.DownloadFailedMessage()); }
			return new(items);
		}
		finally
		{
			lock (ownershipLock)
			{
				// Completing the ownership task releases any DrainAsync waiting on it.
				active.Remove(ownership.Task);
				ownership.TrySetResult();
			}
		}
	}

	private async Task<HttpResponseMessage> SendAsync(HttpClient client, Uri address, CancellationToken ct)
	{
		var current = address;
		// Holds request keys already requested, so a redirect back to any of them counts as a
		// loop.
		var visited = new HashSet<string>([RequestKey(current)], StringComparer.Ordinal);
		for (var redirect = 0; ; redirect++)
		{
			ct.ThrowIfCancellationRequested();
			using var request = new HttpRequestMessage(HttpMethod.Get, current);
			request.Headers.UserAgent.ParseAdd(BaaLocalRuntime.GeoResourceUserAgent);
			// If this wait is cancelled, a response that arrives later is still disposed.
			var response = await AwaitOwnedAsync(client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct), ct).ConfigureAwait(false);
			var keep = false;
			try
			{
				ct.ThrowIfCancellationRequested();
				// Rejects a response whose final URI differs from the one requested, for example
				// after the handler followed a redirect itself.
				if (response.RequestMessage?.RequestUri is { } reached && (!GeoResourceSources.AllowedAddress(reached) || RequestKey(reached) != RequestKey(current))) throw RedirectFailure();
				// Only 301, 302, 303, 307 and 308 redirect; any other status, including 200 or
				// 404, goes back to the caller unchecked.
				if ((int)response.StatusCode is < 301 or > 308 or 304 or 305 or 306) { keep = true; return response; }
				if (redirect == MaximumRedirects || !response.Headers.NonValidated.TryGetValues("Location", out var locations)) throw RedirectFailure();
				string? raw = null;
				// A Location header with more than one value is refused.
				foreach (var value in locations) { if (raw is not null) throw RedirectFailure(); raw = value; }
				raw = raw?.Trim(' ', '\t');
				if (string.IsNullOrEmpty(raw) || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\') || !Uri.TryCreate(current, raw, out var next)) throw RedirectFailure();
				if (next.Fragment.Length > 0) next = new UriBuilder(next) { Fragment = "" }.Uri;
				// Refuses disallowed targets, any move from https to http, and repeated URLs.
				if (!GeoResourceSources.AllowedAddress(next) || current.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps || !visited.Add(RequestKey(next))) throw RedirectFailure();
				current = next;
			}
			finally { if (!keep) response.Dispose(); }
		}
	}

	/// <summary>
	/// The key covers scheme, host, port, path and query, without user info or fragment.
	/// </summary>
	private static string RequestKey(Uri address) => address.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);

	private static InvalidDataException RedirectFailure() => new(BaaLocalRuntime.UnsafeDownloadRedirectMessage());

	private async Task<byte[]> ReadAsync(HttpResponseMessage response, long maximum, CancellationToken ct)
	{
		var buffer = new byte[80 * 1024];
		var declared = response.Content.Headers.ContentLength;
		// A declared length over the limit fails before any body is read.
		if (declared > maximum) throw new InvalidDataException(BaaLocalRuntime.OversizedResourceMessage());
		await using var stream = await AwaitOwnedAsync(response.Content.ReadAsStreamAsync(ct), ct).ConfigureAwait(false);
		using MemoryStream memory = new();
		Task<int>? pendingRead = null;
		try
		{
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				// Asking for one byte past the remaining allowance exposes oversize bodies: with
				// maximum 100 and 100 held, a 1-byte read that returns data gives 101 and throws.
				pendingRead = stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, maximum - memory.Length + 1L)), ct).AsTask();
				var count = await pendingRead.WaitAsync(ct).ConfigureAwait(false);
				pendingRead = null; ct.ThrowIfCancellationRequested();
				if (count is 0) break;
				var next = memory.Length + count;
				if (next > maximum) throw new InvalidDataException(BaaLocalRuntime.OversizedResourceMessage());
				// Doubling growth is capped at maximum, and checked throws if that cap exceeds int
				// range.
				if (next > memory.Capacity) memory.Capacity = checked((int)Math.Min(maximum, Math.Max(next, memory.Capacity * 2L)));
				memory.Write(buffer, 0, count);
			}
			// A body that is shorter or longer than its declared length is refused.
			if (declared is { } exact && memory.Length != exact) throw new InvalidDataException(BaaLocalRuntime.UnexpectedResourceLengthMessage());
			ct.ThrowIfCancellationRequested();
			return memory.ToArray();
		}
		finally
		{
			// ToArray returned a separate copy, so the internal buffer can be wiped.
			CryptographicOperations.ZeroMemory(memory.GetBuffer());
			// A read still pending may yet write into buffer, so wiping waits until that read
			// ends.
			if (pendingRead is null || pendingRead.IsCompleted) { _ = pendingRead?.Exception; CryptographicOperations.ZeroMemory(buffer); }
			else
			{
				var pending = pendingRead;
				TrackLate(pending, () => { _ = pending.Exception; CryptographicOperations.ZeroMemory(buffer); });
			}
		}
	}

	private async Task<T> AwaitOwnedAsync<T>(Task<T> pending, CancellationToken ct) where T : IDisposable
	{
		try { return await pending.WaitAsync(ct).ConfigureAwait(false); }
		catch (OperationCanceledException)
		{
			// Observes the exception, or disposes a result that arrives after the caller gave up.
			TrackLate(pending, () => { if (pending.IsCompletedSuccessfully) pending.Result.Dispose(); else _ = pending.Exception; });
			throw;
		}
	}

	private void TrackLate(Task pending, Action cleanup)
	{
		// If cleanup throws, tracked faults and the entry stays for DrainAsync to retry.
		var tracked = pending.ContinueWith(_ => cleanup(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
		LateCleanup owner = new(pending, cleanup, tracked);
		lock (ownershipLock) lateCleanup.Add(owner);
		ObserveCleanup(owner, tracked);
	}

	private void ObserveCleanup(LateCleanup owner, Task completion) => completion.ContinueWith(done =>
	{
		_ = done.Exception;
		// The reference check stops an old continuation from removing an entry whose Completion a
		// retry has replaced.
		if (done.IsCompletedSuccessfully) { lock (ownershipLock) if (ReferenceEquals(owner.Completion, done)) lateCleanup.Remove(owner); }
	}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

	private sealed class LateCleanup(Task pending, Action cleanup, Task completion)
	{
		internal readonly Task Pending = pending;
		internal readonly Action Cleanup = cleanup;
		internal Task Completion = completion;
	}

	internal async Task DrainAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		using CancellationTokenSource drain = new(TimeSpan.FromSeconds(5), clock ?? TimeProvider.System);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, drain.Token);
		try
		{
			List<(LateCleanup Owner, TaskCompletionSource Finished)> orphaned = [];
			// Picks entries whose operation has ended but whose cleanup faulted, and runs their
			// cleanup again on the thread pool.
			lock (ownershipLock) foreach (var owner in lateCleanup.Where(owner => owner.Pending.IsCompleted && owner.Completion.IsFaulted))
			{
				TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
				owner.Completion = finished.Task;
				orphaned.Add((owner, finished));
			}
			foreach (var item in orphaned) _ = Task.Run(() =>
			{
				try { item.Owner.Cleanup(); item.Finished.TrySetResult(); }
				catch (Exception error) { item.Finished.TrySetException(error); }
			});
			foreach (var item in orphaned) ObserveCleanup(item.Owner, item.Finished.Task);
			while (true)
			{
				Task[] tasks;
				// Takes a fresh snapshot on each pass, because waiting can let new entries be
				// added.
				lock (ownershipLock) tasks = [.. active, .. lateCleanup.Select(owner => owner.Completion)];
				if (tasks.Length is 0) return;
				// A cleanup that faults again makes this wait throw, which is reported as a failed
				// download.
				await Task.WhenAll(tasks).WaitAsync(linked.Token).ConfigureAwait(false);
				lock (ownershipLock) lateCleanup.RemoveWhere(owner => owner.Completion.IsCompletedSuccessfully);
			}
		}
		catch (OperationCanceledException)
		{
			// Caller cancellation propagates; the five-second limit becomes a shutdown timeout.
			ct.ThrowIfCancellationRequested();
			throw new IOException(BaaLocalRuntime.ClientShutdownTimedOutMessage());
		}
		catch (Exception)
		{
			throw new IOException(BaaLocalRuntime.DownloadFailedMessage());
		}
	}

	public async ValueTask DisposeAsync()
	{
		// A download that registered before this flag was set is already in active, so the drain
		// waits for it once cancellation ends it.
		lock (ownershipLock) stopping = true;
		lifetime.Cancel();
		await DrainAsync().ConfigureAwait(false);
	}
}
