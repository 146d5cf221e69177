/*
 * Holds part of the client controller: renaming entries in profile chains, dropping stale
 * configuration-editor state, deriving the system-proxy status shown to the user, retrying
 * system-proxy recovery, construction, and the central `Set` that normalizes and publishes
 * snapshots. Snapshot updates here go through `Set`, which runs under `rewriteCacheStateLock`,
 * adjusts dependent fields and then raises `Changed`. Proxy observation and retry share
 * `retryingSystemProxy` and `proxyRetryAvailable` under `recoveryGate`. Both compare the
 * connection generation they started with against `connectionGeneration` and
 * `successfulConnection`, so results from an older connection are dropped or reported as stale.
 * The public constructors chain into the internal one, which fills default dependencies and starts
 * the background monitors last.
 */
namespace Dordator.Client.Runtime;

using Dordator.Client.Storage;
using Dordator.Client.UI;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ICSharpCode.AvalonEdit.Document;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using Microsoft.Win32;
using Emoji.Wpf;
using Dordator.Client.Localization;
using Dordator.Shared;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
	#region Configuration editing

	/// <summary>
	/// Rules without exit JSON rename entry and exit independently, but only names not backed by a
	/// provider. Rules with exit JSON change only when the entry is local and matches; the JSON
	/// "tag" is then rewritten too. Example: previous "a", current "b", EntryName "a", ExitNodeJson
	/// {"tag":"a"} gives EntryName "b" and {"tag":"b"}.
	/// </summary>
	private static ProfileChainItem RenameChainEntry(ProfileChainItem rule, string previous, string current)
	{
		if (previous == current) return rule;

		if (rule.ExitNodeJson.Length == 0)
		{
			return rule with
			{
				EntryName = rule.EntryProvider is null && rule.EntryName == previous ? current : rule.EntryName,
				ExitName = rule.ExitProvider is null && rule.ExitName == previous ? current : rule.ExitName
			};
		}

		if (rule.EntryProvider is not null || rule.EntryName != previous)
		{
			return rule;
		}

		string json = rule.ExitNodeJson;
		try
		{
			// JSON that is not an object, or whose tag differs, is kept as it is.
			if (JsonNode.Parse(json) is JsonObject node &&
				node["tag"]?.ToString() == previous)
			{
				node["tag"] = current;
				json = node.ToJsonString();
			}
		}
		catch (JsonException)
		{
		}

		// Malformed JSON is swallowed above, so the entry is still renamed while the JSON keeps
		// its old text.
		return rule with { EntryName = current, ExitNodeJson = json };
	}

	/// <summary>
	/// Editor state survives only while it belongs to the selected profile at the same revision. A
	/// null selection with an editing id set, a different profile, or a changed revision clears it.
	/// An empty editing id means there is nothing to clear.
	/// </summary>
	private void ClearStaleConfigurationEditor(StoredProfile selected)
	{
		if (Snapshot.EditingProfileId.Length == 0 ||
			(selected is not null &&
			 Snapshot.EditingProfileId == selected.Id &&
			 Snapshot.ConfigurationRevision == ConfigurationEditing.Revision(selected)))
		{
			return;
		}

		Set(Snapshot with
		{
			EditingProfileId = "",
			ConfigurationRevision = "",
			EditableNodes = Array.Empty<EditableNodeItem>(),
			ProfileChains = Array.Empty<ProfileChainItem>(),
			ChainEntryNames = Array.Empty<string>(),
			ChainExitChoices = Array.Empty<ChainExitChoice>()
		});
	}

	private void RequireKnownConfiguration()
	{
		if (configurationApplyUnknown) throw new InvalidOperationException("The recovered core state must be verified before changing settings");
	}

	#endregion

	#region Provider management

	#endregion

	#region Live configuration application

	#endregion

	#region System proxy

	private static string? WithoutCoreStatisticsNotice(string? notice)
	{
		if (notice is null) return null;
		// The notice is split on '\n' and rejoined with Environment.NewLine, dropping every line
		// equal to the statistics notice; a notice holding only that line becomes null.
		string retained = string.Join(Environment.NewLine,
			notice.Split('\n').Where(line => line != Strings.CoreStatisticsUnavailable));
		return retained.Length == 0 ? null : retained;
	}

	private void MarkCoreStatisticsUnavailable()
	{
		// Any existing copy of the notice is removed first, so repeated calls show it once.
		string? notice = WithoutCoreStatisticsNotice(Snapshot.Notice);
		// Resetting the last sample makes the next rate calculation start fresh rather than
		// compare against pre-outage counters.
		lastConnectionSample = default;
		Set(Snapshot with
		{
			Connections = Array.Empty<ConnectionItem>(), UploadRate = "--", DownloadRate = "--",
			Notice = notice is null ? Strings.CoreStatisticsUnavailable : notice + Environment.NewLine + Strings.CoreStatisticsUnavailable
		});
	}

	/// <summary>
	/// True only for the owned connection of the given generation, while connected and with the
	/// configuration state known.
	/// </summary>
	private bool IsCurrentConnection(long generation) =>
		ownsConnection && !configurationApplyUnknown && generation == Volatile.Read(ref connectionGeneration) &&
		Snapshot.Phase == ConnectionPhase.Connected;

	private void CancelSystemProxyRetry()
	{
		lock (disposalLock) systemProxyRetryCancellation?.Cancel();
	}

	private SystemProxyObservation ReadProxyObservation(int port)
	{
		try
		{
			// Any failure while inspecting is reported as Unknown, so callers never see an
			// exception from here.
			return proxy.InspectSession(port);
		}
		catch (Exception)
		{
			return SystemProxyObservation.Unknown;
		}
	}

	/// <summary>
	/// Example: proxy requested, TUN off, observed Retryable, showIssue true gives an issue with
	/// detail ProxyRecoverySetToDirect, text SystemProxyRetryStillNeeded plus
	/// ConnectionContinuesDirectly, a retry offer, and SystemProxyActive false. With the proxy
	/// requested and Unknown observed, SystemProxyActive is null. With no proxy requested it is
	/// false and there is no issue.
	/// </summary>
	private static ClientSnapshot WithProxyObservation(ClientSnapshot state, SystemProxyObservation observed, bool showIssue)
	{
		bool proxyRequested = state.Settings.SystemProxyEnabled;
		bool tunRequested = state.Settings.TunEnabled;
		bool issue = proxyRequested && observed != SystemProxyObservation.Active;
		bool offerRetry = proxyRequested && observed is SystemProxyObservation.Retryable or SystemProxyObservation.Inactive;
		string detail = issue
			? tunRequested ? Strings.ProxyRecoverySetToTun : Strings.ProxyRecoverySetToDirect
			: tunRequested ? Strings.ConnectedViaTun : Strings.Connected;
		string? proxyIssue = issue && showIssue
			? (observed switch
			{
				SystemProxyObservation.Changed => Strings.SystemProxyChanged,
				SystemProxyObservation.Retryable => Strings.SystemProxyRetryStillNeeded,
				_ => Strings.SystemProxyRecoveryFailed
			} + (tunRequested ? Strings.ConnectionContinuesUsingTun : Strings.ConnectionContinuesDirectly))
			: null;
		return state with
		{
			SystemProxyChangedExternally = proxyRequested && observed == SystemProxyObservation.Changed,
			SystemProxyIssue = proxyIssue,
			OfferSystemProxyRetry = offerRetry && proxyIssue is not null,
			SystemProxyActive = !proxyRequested || observed != SystemProxyObservation.Unknown
				? proxyRequested && !issue
				: null,
			ConnectionDetail = detail
		};
	}

	private async Task<bool> CoreControllerUnavailableAsync(long generation, CancellationToken ct, bool requireReply = false)
	{
		// A stale generation or a non-adaptive service yields false, meaning "not known to be
		// unavailable", not "reachable".
		if (generation != Volatile.Read(ref connectionGeneration) ||
			service is not AdaptiveConnectionService adaptive) return false;
		try
		{
			// The service answers a status request for the core it runs; only a reply that reports
			// the core running counts as reachable, so with or without requireReply anything else
			// counts as unavailable.
			ServiceReply reply = await adaptive.SendAsync(new ServiceRequest(ServiceAction.Status), ct);
			return !reply.Success || reply.State != CoreState.Running;
		}
		catch (OperationCanceledException)
		{
			// Cancellation propagates; any other failure counts as unavailable.
			throw;
		}
		catch (Exception)
		{
			return true;
		}
	}

	#endregion

	#region Connection monitoring

	#endregion

	#region State and construction

	private string ConfigurationDirectory => UserDataRepair.Active(directory, Strings.ConfigurationFolderName);

	private string PreferencesDirectory => UserDataRepair.Active(ConfigurationDirectory, Strings.PreferencesFolderName);

	/// <summary>
	/// Each controller starts with a fresh account identity. `Set` compares against it to drop
	/// import results, edits and logs from another identity.
	/// </summary>
	public ClientSnapshot Snapshot { get; private set; } = new()
	{
		AutomationAccountIdentity = Guid.NewGuid().ToString(Strings.AccountIdentityFormat)
	};

	public event EventHandler? Changed;

	public ClientController(bool suppressLaunchResume = false, bool deferConnectionInitialization = false)
		: this(
			UserDataRepair.DesktopDirectory(DesktopDataDirectory.Current),
			new SystemProxyManager(InstallationLayout.LegacyUserDataDirectory),
			suppressLaunchResume,
			deferConnectionInitialization)
	{
	}

	private ClientController(string directory, SystemProxyManager proxyManager, bool suppressLaunchResume, bool deferConnectionInitialization)
		: this(
			directory,
			new AdaptiveConnectionService(directory),
			proxyManager,
			suppressLaunchResume,
			deferConnectionInitialization: deferConnectionInitialization)
	{
		// The environment monitor is attached only when this constructor also creates the adaptive
		// service.
		SetConnectionEnvironment(new ConnectionEnvironmentMonitor());
	}

	public ClientController(string directory, IConnectionService? serviceClient = null, bool suppressLaunchResume = false, bool deferConnectionInitialization = false)
		: this(
			directory,
			serviceClient ?? new AdaptiveConnectionService(directory),
			new SystemProxyManager(directory),
			suppressLaunchResume,
			deferConnectionInitialization: deferConnectionInitialization)
	{
		// A caller-supplied service gets no environment monitor.
		if (serviceClient is null)
		{
			SetConnectionEnvironment(new ConnectionEnvironmentMonitor());
		}
	}

	internal ClientController(
		string directory,
		IConnectionService serviceClient,
		SystemProxyManager proxyManager,
		bool suppressLaunchResume = false,
		Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<string>>? providerFetcher = null,
		Func<Uri, SubscriptionDownloadOptions, int?, CancellationToken, Task<string>>? subscriptionFetcher = null,
		IConfigurationFieldAuditRunner? fieldAuditRunner = null,
		INodeDetectionCoreFactory? nodeDetectionCoreFactory = null,
		INodeDetectionRunner? nodeDetectionRunner = null,
		bool deferConnectionInitialization = false,
		IConfigurationSemanticValidationRunner? semanticValidationRunner = null,
		IMrsRuleConverter? mrsRuleConverter = null,
		Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>>? providerBytesFetcher = null,
		ProviderMaterialCache? providerMaterialCache = null,
		GeoResourceDownload? geoResourceDownload = null)
	{
		service = serviceClient;
		this.providerFetcher = providerFetcher;
		this.providerBytesFetcher = providerBytesFetcher;
		// Null dependencies get default implementations rooted at `directory`, while the fetchers
		// stay null when not given.
		this.providerMaterialCache = providerMaterialCache ?? new ProviderMaterialCache(directory, null, null);
		this.geoResourceDownload = geoResourceDownload ?? new GeoResourceDownload(
			() => new ResourceReadHandler(VerifiedSubscriptionProxyPort, null, () => requestRoutes, Strings.GeoResourceRequestName, null),
			null);
		this.mrsRuleConverter = mrsRuleConverter ?? new MrsRuleConverter(directory);
		this.subscriptionFetcher = subscriptionFetcher;
		this.fieldAuditRunner = fieldAuditRunner ?? new ConfigurationFieldAuditRunner(directory);
		this.semanticValidationRunner = semanticValidationRunner ?? new ConfigurationSemanticValidationRunner(directory);
		this.nodeDetectionCoreFactory = nodeDetectionCoreFactory ?? new NodeDetectionCoreFactory(directory);
		this.nodeDetectionRunner = nodeDetectionRunner ?? new NodeDetectionRunner(directory);
		this.suppressLaunchResume = suppressLaunchResume;
		connectionLifecycleStarted = !deferConnectionInitialization;
		// `directory` must be assigned before the repository is built, because
		// `ConfigurationDirectory` reads it.
		this.directory = directory;
		repository = new ProfileRepository(ConfigurationDirectory);
		proxy = proxyManager;
		if (serviceClient is AdaptiveConnectionService adaptive)
		{
			// Proxy verification is wired only when the service is the adaptive one; other
			// services leave it unset.
			proxy.VerifyOrdinaryProxy = adaptive.VerifyOrdinaryProxyAsync;
		}

		diagnostics = new DiagnosticsJournal(directory);
		// The journal must exist before the first diagnostic is recorded, and `Set` later copies
		// its snapshot.
		RecordDiagnostic(DiagnosticEventKind.Launch, null);
		rewrite = new RewriteManager(directory);
		rewrite.UnexpectedExit += RewriteExited;
		// The background loops start last, after every field they read is assigned, and stop with
		// the `stopping` token.
		monitor = ConnectionMonitorAsync(stopping.Token);
		subscriptionMonitor = SubscriptionSchedulerAsync(stopping.Token);
		StartFolderSyncMonitor();
	}

	/// <summary>
	/// Under `disposalLock` this refuses new operations once disposal has begun. The linked source
	/// cancels on the caller's token, on shutdown, or optionally on proxy recovery commands. The
	/// caller owns and must dispose it.
	/// </summary>
	private CancellationTokenSource OperationLifetime(CancellationToken caller, bool includeProxyRecovery = true)
	{
		lock (disposalLock)
		{
			ObjectDisposedException.ThrowIf(disposing, this);
			return includeProxyRecovery
				? CancellationTokenSource.CreateLinkedTokenSource(caller, stopping.Token, proxyRecoveryCommands.Token)
				: CancellationTokenSource.CreateLinkedTokenSource(caller, stopping.Token);
		}
	}

	private void Set(ClientSnapshot value, bool suppressObserverExceptions = false)
	{
		lock (rewriteCacheStateLock)
		{
			// A pending cleanup, or an unknown configuration outside Connected, forces the
			// stop-retry flag whatever the caller passed.
			if (mrsCleanupPending || (configurationApplyUnknown && value.Phase != ConnectionPhase.Connected))
			{
				value = value with { NeedsStopRetry = true };
			}

			// Proxy and DNS listener status only has meaning while connected, so it is cleared in
			// every other phase.
			if (value.Phase != ConnectionPhase.Connected)
			{
				value = value with
				{
					SystemProxyIssue = null,
					SystemProxyActive = null,
					OfferSystemProxyRetry = false,
					DnsListenerIssue = null
				};
			}

			if (value.Phase != ConnectionPhase.Connected && !retainingProxyListener)
			{
				value = value with { ActiveMixedPort = null };
			}

			// These enrichers run after the phase-based clearing above and before the identity
			// checks below.
			value = WithRewriteCache(value);
			value = WithScriptNotifications(value);
			value = WithGeoResources(WithNodeDetection(WithLatency(WithNodeInventory(value))));

			if (value.ProfileImportResult is { } imported && imported.AccountIdentity != value.AutomationAccountIdentity)
			{
				value = value with { ProfileImportResult = null };
			}

			var edit = value.LastProfileEdit;
			if (edit is not null &&
				(edit.AccountIdentity != value.AutomationAccountIdentity ||
				 !value.Profiles.Any(profile => profile.Id == edit.ProfileId)))
			{
				value = value with { LastProfileEdit = null };
			}

			// `Snapshot` still holds the previous value here, so this detects a phase change and
			// re-decorates nodes for the new phase.
			if (value.Phase != Snapshot.Phase && value.NodeGrouping is { } grouping)
			{
				value = value with { Nodes = NodeGroupSnapshot.DecorateNodes(value.Nodes, grouping, value.Phase) };
			}

			// A pending node-source refresh is dropped on a profile or account change, or on
			// entering Disconnected.
			if (Snapshot.ProfileId != value.ProfileId ||
				Snapshot.IsAuthenticated != value.IsAuthenticated ||
				Snapshot.IsGuest != value.IsGuest ||
				Snapshot.Email != value.Email ||
				(Snapshot.Phase != value.Phase && value.Phase == ConnectionPhase.Disconnected))
			{
				value = value with { NodeSourceRefresh = null };
			}

			if (Snapshot.Phase != value.Phase)
			{
				// One diagnostic event is recorded per phase change; Disconnected and any unlisted
				// phase map to Idle.
				RecordDiagnostic(value.Phase switch
				{
					ConnectionPhase.Connecting => DiagnosticEventKind.Starting,
					ConnectionPhase.Connected => DiagnosticEventKind.Running,
					ConnectionPhase.Disconnecting => DiagnosticEventKind.Stopping,
					ConnectionPhase.Faulted => DiagnosticEventKind.Failed,
					_ => DiagnosticEventKind.Idle
				}, null);
			}

			if (Snapshot.AutomationAccountIdentity != value.AutomationAccountIdentity)
			{
				value = value with
				{
					CoreLogs = Array.Empty<CoreLogEntry>(),
					CoreLogsAvailable = true,
					RequestRouteLines = Array.Empty<string>()
				};
				// The route memory is swapped atomically so readers on other threads see either
				// the old or the new instance.
				System.Threading.Interlocked.Exchange(ref routeMemory, new RequestRouteMemory(TimeProvider.System, null));
			}

			Snapshot = value with { Diagnostics = diagnostics.Snapshot };
			// `Changed` is raised while the lock is held, so handlers run under
			// `rewriteCacheStateLock`; the flag only swallows exceptions thrown by handlers.
			if (suppressObserverExceptions)
			{
				try
				{
					Changed?.Invoke(this, EventArgs.Empty);
				}
				catch (Exception)
				{
				}

				return;
			}

			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Managed profiles match only within the current account scope; if nothing matches, this
	/// throws with the localized message.
	/// </summary>
	private StoredProfile CurrentProfile =>
		profiles.FirstOrDefault(p => p.Id == Snapshot.ProfileId && (!p.IsManaged || p.AccountScope == CurrentAccountScope)) ??
		throw new InvalidOperationException(L.T(Strings.NoConfigurationSelected));

	#endregion

	/// <summary>
	/// The proxy is inspected off the caller's thread, then the result is applied under
	/// `recoveryGate` only for the current successful connection. A change outside the app while
	/// the proxy is managed abandons any retry. A retry in progress ends once the observation is no
	/// longer Retryable. Cancellation is swallowed.
	/// </summary>
	private async Task ObserveSystemProxyAsync(long generation, CancellationToken ct)
	{
		try
		{
			SystemProxyObservation observation = await Task.Run(() => ReadProxyObservation(proxy.Port ?? 0), ct);
			lock (recoveryGate)
			{
				if (!IsCurrentConnection(generation) || successfulConnection != generation) return;
				if (observation == SystemProxyObservation.Changed && proxyManaged)
				{
					retryingSystemProxy = false;
					proxyRetryAvailable = false;
					CancelSystemProxyRetry();
				}
				else if (retryingSystemProxy && observation != SystemProxyObservation.Retryable)
				{
					retryingSystemProxy = false;
				}

				Set(WithProxyObservation(Snapshot, observation, !retryingSystemProxy && !proxyRetryAvailable));
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	private async Task RetrySystemProxyAsync(CancellationToken ct)
	{
		long generation;
		int port;
		lock (recoveryGate)
		{
			// Returns silently when a retry is already running, none is offered, or the connection
			// is not up.
			if (retryingSystemProxy || !proxyRetryAvailable || Snapshot.Phase != ConnectionPhase.Connected)
				return;
			// The flag is raised before the ownership check, so a concurrent call returns at the
			// check above.
			retryingSystemProxy = true;
			generation = connectionGeneration;
			if (!ownsConnection || configurationApplyUnknown)
			{
				retryingSystemProxy = false;
				Set(WithProxyObservation(Snapshot, SystemProxyObservation.Unknown, true));
				throw new InvalidOperationException(Strings.ProxyRecoveryRequires);
			}
			port = connectionMixedPort ?? 0;
		}

		// The whole retry is bounded by ProxyRetryTimeout and also ends on shutdown.
		using var procedure = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
		procedure.CancelAfter(ProxyRetryTimeout);
		try
		{
			if (service is not AdaptiveConnectionService adaptive ||
				await CoreControllerUnavailableAsync(generation, procedure.Token) ||
				procedure.IsCancellationRequested)
			{
				throw new InvalidOperationException(Strings.ConnectionCoreUnreachable);
			}

			// The core must report Running and the local proxy port must verify before the system
			// proxy is touched.
			if (!await adaptive.VerifyOrdinaryProxyAsync(port, procedure.Token)) throw new InvalidOperationException(Strings.ConnectionCoreUnreachable);
			SystemProxyObservation observation = await Task.Run(() => ReadProxyObservation(proxy.Port ?? 0), procedure.Token);
			if (observation == SystemProxyObservation.Changed)
				throw new InvalidOperationException(Strings.ProxyChangedWhileRetrying);
			// If the proxy is already active, the offer is withdrawn and nothing is reapplied.
			if (observation == SystemProxyObservation.Active)
			{
				lock (recoveryGate)
				{
					if (!IsCurrentConnection(generation) || successfulConnection != generation)
						throw new InvalidOperationException(Strings.ConnectionClosedBeforeRecovery);
					proxyRetryAvailable = false;
					CancelSystemProxyRetry();
					Set(WithProxyObservation(Snapshot, SystemProxyObservation.Active, false));
				}
				return;
			}

			using var applicationCommand = CancellationTokenSource.CreateLinkedTokenSource(procedure.Token, proxyRecoveryCommands.Token);
			// Applying ownership gets the status request timeout minus CopyBudget. The key
			// combines the generation as 16 hex digits with the runtime revision, e.g. generation
			// 26 gives "000000000000001A:" followed by the revision.
			applicationCommand.CancelAfter(ServiceTimeouts.ForRequest(new ServiceRequest(ServiceAction.Status)) - CopyBudget);
			if (!await ApplyProxyOwnershipToCurrentAsync(true, $"{generation:X16}:{runtimeRevision}", applicationCommand.Token))
				throw new InvalidOperationException(Strings.LocalProxyNoLongerApplies);
		}
		catch (Exception ex) when (ex is not OperationCanceledException ||
			(ct.IsCancellationRequested || stopping.IsCancellationRequested))
		{
			// The filter catches cancellations only when the caller or shutdown cancelled, so an
			// internal timeout propagates without refreshing the status. For the current
			// connection the status is re-read, and any failure while doing so is ignored.
			bool staleGeneration = false;
			lock (recoveryGate)
			{
				if (IsCurrentConnection(generation) && successfulConnection == generation)
				{
					try
					{
						Set(WithProxyObservation(Snapshot, ReadProxyObservation(proxy.Port ?? 0), true));
					}
					catch (Exception)
					{
					}
				}
				else
				{
					staleGeneration = true;
				}
			}
			// For a connection that is no longer current, the stale-generation error replaces the
			// original one.
			if (staleGeneration) throw new InvalidOperationException(Strings.RetryIgnoredStaleGeneration);
			throw;
		}
		finally
		{
			// The flag is always cleared, including after early returns and exceptions.
			lock (recoveryGate) retryingSystemProxy = false;
		}
	}
}
