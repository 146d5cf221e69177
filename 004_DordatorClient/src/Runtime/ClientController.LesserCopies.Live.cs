// A job of the first commit whose body is written against code that no file of the project holds
// yet (see the csproj comment beside this file); it is built with -p:WithLeftOut=true while that is
// written, and ClientController.GapsL.cs holds the member that does the job until then.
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

	private async Task<bool> ApplyLiveConfigurationAsync(string expectedRevision, string candidate, (string Key, string Fingerprint)? geoUpdate, CancellationToken ct)
	{
		OfflineNodeInventory.Metadata cachedInventory = nodeInventoryCache
			.GetValueOrDefault(inventoryIdentity) ?? OfflineNodeInventory.Preserved;
		// The revision check ensures that a candidate built from an older configuration is never
		// pushed to the core after the configuration has changed.
		if (Snapshot.Phase != ConnectionPhase.Connected || ownershipLost || expectedRevision != Snapshot.ConfigurationRevision)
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
					AdaptiveConnectionService adaptive = service as AdaptiveConnectionService ??
						throw new InvalidOperationException("Service reply is missing or invalid.");
					RemoteRequestResult preparedRequest = await SendSnapshotPreparedConfigRequestAsync(candidate, recovery.Token);
					JsonObject confirmation = preparedRequest.Reply;
					// A reply other than ConfigConfirmed is a definite refusal; authoritative
					// keeps the generic handler below from treating it as the core being
					// unreachable.
					if (confirmation[JsonNames.Type]?.GetValue<string>() != MessageTypes.ConfigConfirmed)
					{
						applied = false;
						authoritative = true;
					}
					else
					{
						long? appliedLines = null;
						if (confirmation[JsonNames.AppliedLines] is not null)
						{
							// checked makes a line count that does not fit in a long throw
							// OverflowException; accepted values run from 1 to RuntimeLineMaximum.
							long value = checked((long)confirmation[JsonNames.AppliedLines]!);
							if (value is < 1 or > ManagedRuntime.RuntimeLineMaximum) throw new InvalidOperationException("Applied line revision is invalid.");
							appliedLines = value;
						}

						if (confirmation[JsonNames.AppliedCompatibility]?.GetValue<string>() is not
							ManagedRuntime.RuntimeCompatibilityRevision and not GeoResourceManifest.CompatibilityRevision)
						{
							throw new InvalidOperationException("Applied compatibility revision is not current.");
						}

						if (appliedLines is null)
						{
							if (ManagedRuntime.InstalledRuntimeRequiresNickel()) throw new InvalidOperationException("Applied line revision is unavailable.");
						}
						else
						{
							ManagedRuntime.NickelRuntime().ThrowIfStale(appliedLines.Value);
						}

						// The GEO fingerprint must be absent when no GEO update was sent, and must
						// equal the sent fingerprint when one was.
						if (geoUpdate is null && confirmation[JsonNames.AppliedGeoFingerprint] is not null)
						{
							throw new InvalidOperationException("Applied GEO fingerprint is unexpected.");
						}

						if (geoUpdate is not null &&
							confirmation[JsonNames.AppliedGeoFingerprint]?.GetValue<string>() != geoUpdate.Value.Fingerprint)
						{
							throw new InvalidOperationException("Applied GEO fingerprint does not match.");
						}

						bool restarted = confirmation[JsonNames.Restarted]?.GetValue<bool>() ?? false;
						// A restart is only handled when signatureLock can be taken at once; if it
						// is busy the apply is reported as not applied. The lock is released
						// straight away, so this only probes whether it is free.
						if (restarted && !await signatureLock.WaitAsync(TimeSpan.Zero, recovery.Token))
						{
							applied = false;
						}
						else
						{
							if (restarted) signatureLock.Release();
							ConfigurationAsset preparedConfiguration = ConfigurationAsset.Verify(
								adaptive.MachineKeyManifest!, preparedRequest.Authority, candidate) ??
								throw new InvalidOperationException("Configuration signature is invalid.");
							// Without a restart the core keeps its listener and ownership, so only
							// caches and audit state are refreshed.
							if (!restarted)
							{
								ApplyGeoUpdate(geoUpdate);
								cachedInventory = OfflineNodeInventory.Current;
								RewriteReplacement replacement = rewrite.ReplaceSignedConfig(candidate, preparedConfiguration, managedProfile: true, appliedLines: appliedLines);
								ApplyConfigurationCaches(candidate, replacement, preparedConfiguration.SourceIsX25519);
								ApplyProviderCacheSnapshot(candidate);
								ApplyNodeInventory();
								ApplyConfigurationAudit();
								Set(Snapshot with
								{
									RewriteAppliedLines = appliedLines ?? Snapshot.RewriteAppliedLines,
									RewriteAppliedGeoFingerprint = geoUpdate?.Fingerprint ?? Snapshot.RewriteAppliedGeoFingerprint
								});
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
										firstCoreOutput.Append(entry.Line, 0, Math.Min(entry.Line.Length, 512 - firstCoreOutput.Length));
									}
								}

								rewrite.ConfigurationPreviewReceived += PreviewCoreOutput;
								bool listenerConfirmed;
								try
								{
									listenerConfirmed = await WaitForListenerAsync(recovery.Token);
								}
								finally
								{
									// The handler is always removed, even when the wait throws, so
									// later previews never append to this builder.
									rewrite.ConfigurationPreviewReceived -= PreviewCoreOutput;
								}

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
										AccessControlGate.Verify(candidate);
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
									ReserveExpectedOwnership();
									ApplyGeoUpdate(geoUpdate);
									cachedInventory = OfflineNodeInventory.Current;
									RewriteReplacement replacement = rewrite.ReplaceSignedConfig(candidate, preparedConfiguration, managedProfile: true, appliedLines: appliedLines);
									ApplyConfigurationCaches(candidate, replacement, preparedConfiguration.SourceIsX25519);
									ApplyProviderCacheSnapshot(candidate);
									ApplyConfigurationAudit();
									ApplyNodeInventory();
									CoreLogEntry generation = new(
										CoreLogSource.Client,
										Snapshot.RewriteGeneration,
										CoreLogChannel.Output,
										L.T("Core configuration applied"));
									CoreLogEntry[] initial =
										coreLogs.AddGeneration(
											[.. Snapshot.CoreLogs],
											generation);
									ClientSnapshot state = Snapshot with
									{
										PreviewHttpPort = confirmation[JsonNames.HttpPort] is { } http ? (int)http : preparedRequest.Authority.HttpPort,
										PreviewMixedPort = confirmation[JsonNames.MixedPort] is { } mixed ? (int)mixed : preparedRequest.Authority.MixedPort,
										RewriteAppliedLines = appliedLines ?? Snapshot.RewriteAppliedLines,
										RewriteAppliedGeoFingerprint = geoUpdate?.Fingerprint ?? Snapshot.RewriteAppliedGeoFingerprint,
										CoreLogs = coreLogs.Display(initial),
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
									connectionOwnership = preparedRequest.Authority;
									connectionMixedPort = state.PreviewMixedPort;
								}
							}
						}
					}
				}
				catch (OperationCanceledException) when (ownsConnection)
				{
					throw;
				}
				catch (Exception ex) when (ignoreSocketCancellation && (ex is IOException or SocketException))
				{
					applied = false;
				}
				catch (Exception ex) when (
					!authoritative &&
					!ownsConnection &&
					!ownershipLost &&
					(
						(ex is OperationCanceledException && recovery.TimedOut) ||
						(ex is Dordator.Shared.ProtocolException && !ProtocolMalformation.IsOversize(ex)) ||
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
					if (!await CoreControllerUnavailableAsync(connectionGeneration, recovery.Token, requireReply: true)) SchedulePassiveCoreRecovery();
					return applied;
				}
			}

			return applied;
		}
		catch (OperationCanceledException) when (recovery?.TimedOut == true)
		{
			throw new TimeoutException(L.T("Core configuration timed out"));
		}
		finally
		{
			// The pending apply request is always cleared, with no token, so cancellation cannot
			// leave it set.
			await ClearConfigurationApplyRequestAsync(CancellationToken.None);
		}
	}

}
