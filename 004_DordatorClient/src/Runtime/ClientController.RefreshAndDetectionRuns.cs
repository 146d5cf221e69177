/*
 * Runs three kinds of background work for the controller: a repeating managed refresh loop, a
 * refresh of one profile or of all profiles, and a node detection run. Each takes the `operation`
 * semaphore before it reads or changes `Snapshot` through `Set`, and releases it in a `finally`.
 * Each also clears its own cancellation bookkeeping when it ends, so that a later run can replace
 * it.
 */
using Dordator.Client.UI;
using System.Buffers;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
	#region Methods

	/// <summary>
	/// Waits for the previous loop task, refreshes the release hint once, then repeats on
	/// `managedRefreshClock`. Any failure other than this loop's own cancellation is swallowed, so
	/// one bad cycle never ends the loop.
	/// </summary>
	private async Task RunManagedRefreshLoopAsync(CancellationTokenSource cancellation, Task previous)
	{
		var token = cancellation.Token;
		try
		{
			try
			{
				await previous;
				try
				{
					await RefreshReleaseHintAsync(token);
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					// Only a cancellation of this loop's token stops it. A cancellation from any
					// other source counts as an ordinary failure and is ignored.
					throw;
				}
				catch (Exception)
				{
				}

				while (true)
				{
					// The interval is read again on every pass, so a changed `RefreshSeconds`
					// applies from the next cycle. A null resolution falls back to 300 seconds.
					await Task.Delay(TimeSpan.FromSeconds(managedResolution?.RefreshSeconds ?? 300), managedRefreshClock, token);
					try
					{
						// Guests only refresh the release hint. Signed-in users reattach account
						// nodes, but only when both a backend and a resolution exist; otherwise
						// the pass does nothing.
						if (Snapshot.IsGuest)
						{
							await RefreshReleaseHintAsync(token);
						}
						else if (backend is { } client && managedResolution is { } resolution)
						{
							await AttachAccountNodesAsync(client, resolution, token);
						}
					}
					catch (OperationCanceledException) when (token.IsCancellationRequested)
					{
						throw;
					}
					catch (Exception)
					{
					}
				}
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
			}
		}
		finally
		{
			lock (managedRefreshSync)
			{
				// A newer loop may already have stored its own source in the field, so the field
				// is cleared only if it still holds this one. This run's source is disposed either
				// way.
				if (ReferenceEquals(managedRefreshCancellation, cancellation))
				{
					managedRefreshCancellation = null;
				}
				cancellation.Dispose();
			}
		}
	}

	/// <summary>
	/// When `all` is false, marks the id as refreshing and queued, and records the account scope,
	/// authentication and guest state, before the batch runs. On exit it removes those marks and
	/// may add a Cancelled result.
	/// </summary>
	private async Task RunProfileRefreshAsync(string id, bool all, CancellationTokenSource cancellation)
	{
		var registered = false;
		string accountScope = null;
		var authenticated = false;
		var guest = false;
		try
		{
			try
			{
				if (!all)
				{
					await operation.WaitAsync(cancellation.Token);
					try
					{
						accountScope = CurrentAccountScope;
						authenticated = Snapshot.IsAuthenticated;
						guest = Snapshot.IsGuest;
						// An unknown id returns without registering. The `finally` block still
						// drops the id from `manualProfileRefreshCancellations` and disposes the
						// source.
						if (!profiles.Any(profile => System.StringComparer.Ordinal.Equals(profile.Id, id)))
						{
							return;
						}

						registered = true;
						// `Distinct` keeps the id from appearing twice. Any earlier result for
						// this id is removed so that an old outcome is not shown during the new
						// run.
						Set(Snapshot with
						{
							RefreshingProfileIds = Snapshot.RefreshingProfileIds.Append(id).Distinct().ToArray(),
							QueuedProfileRefreshIds = Snapshot.QueuedProfileRefreshIds.Append(id).Distinct().ToArray(),
							ProfileRefreshResults = Snapshot.ProfileRefreshResults.Where(r => !System.StringComparer.Ordinal.Equals(r.ProfileId, id)).ToArray()
						}, false);
					}
					finally
					{
						operation.Release();
					}
				}

				await RunProfileRefreshBatchAsync(all ? null : id, all, false, cancellation.Token);
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
			}
		}
		finally
		{
			if (registered)
			{
				// Waits with `CancellationToken.None`, so the marks are removed even after the run
				// was cancelled.
				await operation.WaitAsync(CancellationToken.None);
				try
				{
					var results = Snapshot.ProfileRefreshResults;
					// A Cancelled result is added only if the controller is not disposing and the
					// account scope, authentication and guest state still match the values
					// recorded at the start. The batch must also not have stored a result for this
					// id already.
					if (cancellation.IsCancellationRequested
						&& !disposing
						&& CurrentAccountScope == accountScope
						&& Snapshot.IsAuthenticated == authenticated
						&& Snapshot.IsGuest == guest
						&& !results.Any(r => System.StringComparer.Ordinal.Equals(r.ProfileId, id)))
					{
						results = results.Append(new ProfileRefreshResult(id, ProfileRefreshOutcome.Cancelled)).ToArray();
					}

					Set(Snapshot with
					{
						RefreshingProfileIds = Snapshot.RefreshingProfileIds.Where(value => !System.StringComparer.Ordinal.Equals(value, id)).ToArray(),
						QueuedProfileRefreshIds = Snapshot.QueuedProfileRefreshIds.Where(value => !System.StringComparer.Ordinal.Equals(value, id)).ToArray(),
						ProfileRefreshResults = results
					}, false);
				}
				finally
				{
					operation.Release();
				}
			}

			lock (profileRefreshSync)
			{
				manualProfileRefreshCancellations.Remove(id);
			}
			cancellation.Dispose();
		}
	}

	/// <summary>
	/// Yields first so the caller gets control back before the run does any work. It then prepares
	/// the configuration, the field audit and the geo plan, starts the core and runs the detection
	/// script.
	/// </summary>
	private async Task RunNodeDetectionAsync(NodeDetectionSession session)
	{
		await Task.Yield();
		var cancellation = session.Cancellation.Token;
		// The channel holds 512 events. `TryWrite` returns false when it is full, so extra events
		// are dropped and the runner is never blocked.
		var events = Channel.CreateBounded<NodeDetectionEvent>(512);
		Task pump = null;
		NodeDetectionRunResult result = null;
		Exception failure = null;
		Exception cleanupFailure = null;
		try
		{
			await CancelLatencyAsync();
			// The scope is checked again after every awaited step, before the next step begins.
			CheckNodeDetectionScope(session);
			var configuration = session.Configuration ?? await PrepareRuntimeAsync(session.Scope.Profile, session.Scope.Settings, cancellation, null);
			CheckNodeDetectionScope(session);
			var warnings = await AuditProfileFieldsAsync(session.Scope.Profile, session.Scope.Settings, cancellation, configuration);
			CheckNodeDetectionScope(session);
			session.GeoPlan = await PrepareGeoRuntimeAsync(configuration, cancellation, null);
			CheckNodeDetectionScope(session);
			await SetNodeDetectionStageAsync(session, ClientText.NodeDetectionStartingStage(), warnings.Concat(session.GeoPlan.Warnings).Distinct(System.StringComparer.Ordinal).ToArray());
			session.GeoPlan.Rewind();
			if (session.GeoPlan.Resources.Count == 0)
			{
				await session.Core.StartAsync(JsonNode.Parse(session.GeoPlan.Configuration)!.AsObject(), session.Target.Name, session.Target.Provider, cancellation);
			}
			else
			{
				await session.Core.StartAsync(JsonNode.Parse(session.GeoPlan.Configuration)!.AsObject(), session.Target.Name, session.Target.Provider, session.GeoPlan.Resources, cancellation);
			}

			CheckNodeDetectionScope(session);
			await SetNodeDetectionStageAsync(session, ClientText.NodeDetectionRunningStage(), null);
			pump = ConsumeNodeDetectionEvents(session, events.Reader);
			result = await nodeDetectionRunner.RunAsync(
				new NodeDetectionRunRequest(session.Id, session.Target.Name, session.Options.Script, session.Options.Argument, session.Options.TimeoutSeconds, session.Core.ProxyPort),
				value => events.Writer.TryWrite(value),
				cancellation);
			CheckNodeDetectionScope(session);
		}
		catch (Exception exception)
		{
			failure = exception;
		}
		finally
		{
			// Completing the writer lets the pump drain and finish. A pump failure is recorded
			// only when no earlier failure exists.
			events.Writer.TryComplete(null);
			if (pump != null)
			{
				try
				{
					await pump;
				}
				catch (Exception exception)
				{
					failure ??= exception;
				}
			}

			try
			{
				// A cleanup failure is kept apart from other failures and decides the final stage
				// and error before any of them.
				await CleanNodeDetectionAsync(session);
			}
			catch (Exception exception)
			{
				cleanupFailure = exception;
			}

			await operation.WaitAsync(CancellationToken.None);
			try
			{
				// A session that has been superseded writes nothing. When the session is out of
				// scope, its state is built from an empty state that carries only this run's id.
				if (ReferenceEquals(nodeDetectionSession, session))
				{
					var inScope = MatchesNodeDetectionScope(session, Snapshot);
					// For example, if the runner throws `OperationCanceledException`, `cancelled`
					// is true, so the stage is Cancelled and both `Error` and `Result` are null.
					var cancelled = cancellation.IsCancellationRequested || !inScope || failure is OperationCanceledException;
					var current = inScope ? Snapshot.NodeDetection : new NodeDetectionState { RunId = session.Id };
					if (cleanupFailure == null)
					{
						// The session stays current when cleanup fails, so its state keeps
						// `CleanupRequired` set.
						nodeDetectionSession = null;
						if (inScope)
						{
							completedNodeDetectionScope = session.Scope;
							completedNodeDetectionTarget = session.Target.Id;
						}
					}

					Set(Snapshot with
					{
						NodeDetection = current with
						{
							IsRunning = false,
							CleanupRequired = cleanupFailure != null,
							Stage = cleanupFailure != null
								? ClientText.NodeDetectionCleanupFailedStage()
								: cancelled
									? ClientText.NodeDetectionCancelledStage()
									: failure == null
										? ClientText.NodeDetectionCompletedStage()
										: ClientText.NodeDetectionFailedStage(),
							Result = cleanupFailure == null && !cancelled && failure == null && result != null ? DisplayDetectionValue(result.Result) : null,
							UsedCachedScript = inScope && (current.UsedCachedScript || (result?.UsedCachedScript ?? false)),
							Error = cleanupFailure != null ? cleanupFailure.Message : !cancelled ? failure?.Message : null
						}
					}, false);
				}
			}
			finally
			{
				operation.Release();
				// The token source is disposed only once the session reports that it has been
				// cleaned.
				if (session.Cleaned)
				{
					session.Cancellation.Dispose();
				}
			}
		}

		// Runs after the state has been published. A cleanup failure is thrown wrapped with a text
		// prefix. Otherwise the first failure, including a cancellation, is rethrown with its
		// original stack trace.
		if (cleanupFailure != null)
		{
			throw new InvalidOperationException(ClientText.NodeDetectionCleanupFailedPrefix() + cleanupFailure.Message, cleanupFailure);
		}

		if (failure != null)
		{
			ExceptionDispatchInfo.Capture(failure).Throw();
		}
	}

	#endregion
}
