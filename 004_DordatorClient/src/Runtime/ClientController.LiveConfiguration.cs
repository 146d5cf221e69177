// A configuration applied to the running core: ApplyProviderConfigurationAsync and
// ApplyLiveConfigurationAsync (moved out of ClientController.StateAndConstruction.cs).
namespace Dordator.Client.Runtime;

using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Shared;

public sealed partial class ClientController
{
	private async Task<bool> ApplyProviderConfigurationAsync(NodeSourceScope scope, string candidate, CancellationToken ct)
	{
		await ReplaceConfigurationFromLiveBytesAsync(scope, Encoding.UTF8.GetBytes(candidate), ct);
		// The live core is touched only while connected; when disconnected, the stored bytes alone
		// are the result.
		if (Snapshot.Phase == ConnectionPhase.Connected)
		{
			try
			{
				if (!await ApplyLiveConfigurationAsync(
					scope.RuntimeRevision, candidate,
					activeGeoPlan?.PrepareProviderPayloadUpdate(scope.Configuration, candidate), ct))
				{
					return false;
				}
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// A failure here leaves it unknown whether the core took the provider change, so
				// the connection is stopped rather than left running in an unknown state.
				await StopForConfigurationFaultAsync(
					L.T("Provider change could not be confirmed") + ": " + ex.Message, ct).ConfigureAwait(false);
				return false;
			}
		}

		return true;
	}

	private async Task<bool> ApplyLiveConfigurationAsync(string expectedRevision, string candidate, (string Configuration, string BaseConfiguration)? geoUpdate, CancellationToken ct)
	{
		OfflineNodeInventory.Metadata? cachedInventory = profiles.FirstOrDefault(p => p.Id == Snapshot.ProfileId) is { } shown
			? nodeInventoryCache.GetValueOrDefault(InventoryCacheKey(shown, Snapshot.AutomationAccountIdentity))
			: null;
		// The revision check ensures that a candidate built from an older configuration is never
		// pushed to the core after the configuration has changed.
		if (Snapshot.Phase != ConnectionPhase.Connected || ownershipLost || expectedRevision != runtimeRevision)
		{
			return false;
		}

		ProxyRecoveryCommand? recovery = null;
		try
		{
			bool applied;
			using (recovery = GuardProxyRecovery(TimeSpan.FromSeconds(20), ct))
			{
				bool authoritative = false;
				try
				{
					ServiceRequest preparedRequest = new(
						ServiceAction.ApplyConfiguration, candidate, ExpectedRuntimeRevision: expectedRevision);
					ConfigurationTransfer.ValidateRequest(preparedRequest);
					ServiceReply confirmation = await service.SendAsync(preparedRequest, recovery.Token);
					// A request refused while the core keeps running its old configuration (or a
					// core that cannot reload in place) is a definite refusal; authoritative keeps
					// the generic handler below from treating it as the core being unreachable.
					// Any other failure leaves the outcome unknown and is thrown below.
					if (!confirmation.Success &&
						(confirmation.FailureCode == DiagnosticFailureCode.ReloadUnsupported ||
						(confirmation.State == CoreState.Running && confirmation.FailureCode == DiagnosticFailureCode.InvalidRequest)))
					{
						applied = false;
						authoritative = true;
					}
					else
					{
						if (!confirmation.Success)
						{
							// The service could not confirm which configuration the core runs.
							throw new ConnectionFailureException(
								confirmation.FailureCode, L.T(LocalizationKeys.ConfigurationReloadFailed), confirmation.NativeCode, null);
						}

						// A confirmed apply reports the core running under a new, non-empty
						// revision; the same revision means the reload did not take effect.
						if (confirmation.State != CoreState.Running || string.IsNullOrEmpty(confirmation.RuntimeRevision) ||
							confirmation.RuntimeRevision == expectedRevision)
						{
							throw new InvalidOperationException("Applied runtime revision is not current.");
						}

						// The GEO update must be the pair built for the candidate that was sent.
						if (geoUpdate is not null && geoUpdate.Value.Configuration != candidate)
						{
							throw new InvalidOperationException("Applied GEO update does not match.");
						}

						// The core came back on another listener only when it was restarted.
						bool restarted = confirmation.ActiveMixedPort is { } port && port != connectionMixedPort;
						// A restart is only handled when proxyRecoveryGate (system proxy recovery,
						// which follows the listener) can be taken at once; if it is busy the apply
						// is reported as not applied. The lock is released
						// straight away, so this only probes whether it is free.
						if (restarted && !await proxyRecoveryGate.WaitAsync(TimeSpan.Zero, recovery.Token))
						{
							applied = false;
						}
						else
						{
							if (restarted) proxyRecoveryGate.Release();
							// Without a restart the core keeps its listener and ownership, so only
							// caches are refreshed (callers audit the candidate before it is sent,
							// and recapture the node inventory and latency sources after it).
							if (!restarted)
							{
								ApplyGeoUpdate(geoUpdate);
								cachedInventory = null;
								ApplyConfigurationCaches(candidate, confirmation);
								applied = true;
							}
							else
							{
								StringBuilder firstCoreOutput = new();
								void PreviewCoreOutput(CoreLogEntry entry)
								{
									// Collects at most 512 characters of the first core output
									// lines while waiting, so a failure to listen can show what
									// the core printed.
									if (firstCoreOutput.Length < 512)
									{
										if (0 < firstCoreOutput.Length) firstCoreOutput.Append('\n');
										firstCoreOutput.Append(entry.Message, 0, Math.Min(entry.Message.Length, 512 - firstCoreOutput.Length));
									}
								}

								// The service confirms the core listening on the port it reported.
								bool listenerConfirmed = service is AdaptiveConnectionService adaptive &&
									await adaptive.VerifyOrdinaryProxyAsync(confirmation.ActiveMixedPort!.Value, recovery.Token);

								if (!listenerConfirmed)
								{
									applied = false;
								}
								else
								{
									try
									{
										// Runs only after the restarted core is listening; a
										// configuration that allows access from other devices is
										// refused with a localized reason.
										CoreConfigurationPolicy.Validate(candidate);
									}
									catch (Exception ex) when (ex is not OperationCanceledException)
									{
										throw new InvalidOperationException(
											L.T("This configuration cannot run because it allows connections from other devices") +
											": " + ex.Message, ex);
									}

									// Ownership is reserved before any state is published, so
									// monitoring does not report the new listener as lost
									// ownership.
									ownershipClaim = (Volatile.Read(ref connectionGeneration), confirmation.ActiveCoreProcess);
									ApplyGeoUpdate(geoUpdate);
									cachedInventory = null;
									ApplyConfigurationCaches(candidate, confirmation);
									CoreLogEntry generation = new(
										DateTimeOffset.UtcNow,
										"info",
										L.T("Core configuration applied"));
									CoreLogEntry[] initial = [.. Snapshot.CoreLogs, generation];
									ClientSnapshot state = Snapshot with
									{
										ActiveMixedPort = confirmation.ActiveMixedPort,
										CoreLogs = initial,
										CoreLogsAvailable = true
									};
									state = WithConfigurationWarnings(state);
									state = state with { Diagnostics = diagnostics.Snapshot };
									Set(state);
									// Ownership and ports are recorded only after Set has
									// published the new state, and the cancellation filter below
									// rethrows once ownership has been taken.
									ownsConnection = true;
									applied = true;
									ownershipLost = false;
									connectionMixedPort = state.ActiveMixedPort;
								}
							}
						}
					}
				}
				catch (OperationCanceledException) when (ownsConnection)
				{
					throw;
				}
				catch (Exception ex) when (recovery.Token.IsCancellationRequested && (ex is IOException or SocketException))
				{
					applied = false;
				}
				catch (Exception ex) when (
					!authoritative &&
					!ownsConnection &&
					!ownershipLost &&
					(
						(ex is OperationCanceledException && recovery.TimedOut) ||
						ex is InvalidDataException ||
						ex is JsonException ||
						ex is FormatException ||
						ex is OverflowException ||
						ex is InvalidCastException ||
						ex is InvalidOperationException ||
						ex is KeyNotFoundException ||
						ex is IOException ||
						ex is SocketException
					))
				{
					applied = false;
					// Passive recovery is scheduled only when the controller answers and still
					// confirms the API; an unavailable controller is handled elsewhere.
					if (!await CoreControllerUnavailableAsync(connectionGeneration, recovery.Token, requireReply: true)) QueueRecovery(true);
					return applied;
				}
			}

			return applied;
		}
		catch (OperationCanceledException) when (recovery?.TimedOut == true)
		{
			throw new TimeoutException(L.T("Core configuration timed out"));
		}
	}

}
