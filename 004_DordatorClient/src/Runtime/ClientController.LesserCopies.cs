// The lesser shapes of jobs that other members do on the project's own types. Each was written
// against code that no file of the project holds (a signed-configuration protocol, an
// Accounts/Operator panel API, request fields by name), so this file stays out of the build; the
// member of the same name in the build hands the job to the fuller copy (README: files left out).
namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
	private async Task ExecuteConfigurationEditAsync(ClientRequest request, CancellationToken ct)
	{
		StoredProfile selected = CurrentProfile;
		// Drops editor state left over from another profile or an older revision before any
		// request reads it, so edits never land on nodes shown for a stale configuration.
		ClearStaleConfigurationEditor(selected);
		// A semantic dry run falls back to the helper path while no configuration has been
		// published, so the field audit runner is only reached once a published configuration
		// exists.
		ConfigurationHelperKind? helper = KnownConfigurationHelper(request.Kind) ??
			(!Snapshot.HasPublishedConfigurationConfig &&
			 request.Kind == ClientRequestKind.ConfigurationSemanticDryRun ? ConfigurationHelperKind.SemanticValidation : null);
		if (helper is not null)
		{
			await ExecuteConfigurationHelperAsync(request, selected, helper.Value, ct);
			return;
		}

		await (Task)(request.Kind switch
		{
			ClientRequestKind.LoadProfileEditor => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.RenameProfileFolder => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.DeleteProfileFolder => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.RequestProfileSwitch => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.ConfirmProfileSwitch => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.ExportProfileFolder => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.UndoProfileEdits => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.RedoProfileEdits => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.SwitchProfileEditorDocument => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.CloseProfileEditorDocument => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.PreviewManagedNodeChanges => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.ClearProfileImportResult => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.ReloadProfileEditor => ExecuteProfileEditorCommandAsync(request),
			ClientRequestKind.InspectConfigurationField => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationFieldAudit => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationSemanticValidate => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationSemanticDryRun => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ValidateConfigurationSemantics => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.AddEditableNode => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.UpdateEditableNode => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.DeleteEditableNode => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.SaveEditableNodes => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.AddProfileChain => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.UpdateProfileChain => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.DeleteProfileChain => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.SaveProfileChains => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.PreviewProfileChain => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.EditConfigurationDocument => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.SaveConfigurationDocument => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.SaveNodeMetadataMigrationDraft => ExecuteConfigurationMutationAsync(request, selected, ct),
			ClientRequestKind.ClearNodeMetadataMigrationDraft => ExecuteConfigurationMutationAsync(request, selected, ct),
			_ => throw new InvalidOperationException("Unknown configuration edit request.")
		});
	}

	private async Task<string[]> CommitProfileEditAsync(StoredProfile previous, StoredProfile updated, CancellationToken ct)
	{
		StoredProfile prepared = updated;
		ProviderRunUpdate provider = await PrepareProviderEdit(prepared, ct);
		// A rejected provider edit must not leave provider intervals half-applied, so they are
		// restored and nothing is saved.
		if (provider.Rejected)
		{
			RestoreProviderIntervals();
			return provider.Warnings;
		}

		// An unchanged Id is saved in place; a changed Id needs a create, migrate and delete
		// sequence because the repository keys profiles by Id.
		if (prepared.Id == previous.Id)
		{
			StoredProfile saved = await repository.SaveAsync(prepared, ct);
			profiles.RemoveAll(p => p.Id == saved.Id);
			profiles.Add(saved);
		}
		else
		{
			StoredProfile saved = await repository.CreateAsync(prepared, InheritedGroupMemberships(previous), ct);
			// Route memory is moved to the new Id before the old profile is deleted, so lookups
			// for either Id still resolve while the delete is pending.
			RequestRouteMemory migratedRoutes = requestRoutes.Replaced(prepared.Id);
			System.Threading.Interlocked.Exchange(ref routeMemory, migratedRoutes);
			try
			{
				await repository.DeleteAsync(previous.Id, ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// The new profile already exists on disk, so it is added to the in-memory list
				// before throwing; otherwise the list would lose a stored profile.
				profiles.Add(saved);
				throw new InvalidOperationException(L.T("The replacement configuration was saved, but removing the old configuration failed"), ex);
			}

			System.Threading.Interlocked.Exchange(ref routeMemory, migratedRoutes.Removed(previous.Id));
			// The selection check and the switch to the new Id happen under profileSelections, so
			// a concurrent selection change cannot slip in between reading and writing ProfileId.
			await profileSelections.WaitAsync(ct);
			try
			{
				if (Snapshot.ProfileId == previous.Id)
				{
					Snapshot = Snapshot with { ProfileId = saved.Id };
					await repository.SelectAsync(saved.Id, ct);
				}
			}
			finally
			{
				profileSelections.Release();
			}

			// The list is updated only after the store has changed, so a failed save or create
			// leaves the list as it was.
			profiles.RemoveAll(p => p.Id == previous.Id);
			profiles.Add(saved);
		}

		// Provider changes are committed only after the profile is stored; saving the intervals
		// runs in the background, and a failure there only reports a message.
		provider.Commit();
		RunTask(PersistProviderIntervals(ct), "Provider states could not be saved.");
		return provider.Warnings;
	}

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
					ConfigurationEditing.Revision(scope.LifecycleIdentity), candidate,
					new("12" + FileProviderAutomation.ActiveKey, FileProviderAutomation.ActiveFingerprint(scope.Provider, true)), ct))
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

	private async Task ObserveSystemProxyAsync(long generation, CancellationToken ct)
	{
		try
		{
			SystemProxyObservation observation = await Task.Run(() => ReadProxyObservation(proxy.Port), ct);
			lock (recoveryGate)
			{
				// Results from an earlier generation, or from one that never connected, are
				// dropped so a late read cannot overwrite newer state.
				if (!IsCurrentConnection(generation) || successfulConnection != generation) return;
				// An external change to a managed proxy ends any retry and withdraws the retry
				// offer.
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

				// While a retry is running or being offered, the issue text is hidden so it does
				// not compete with the retry prompt.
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
			// Only one retry runs at a time; retryingSystemProxy is set under the gate and is
			// always cleared in finally.
			if (retryingSystemProxy || !proxyRetryAvailable || Snapshot.Phase != ConnectionPhase.Connected)
				return;
			retryingSystemProxy = true;
			generation = connectionGeneration;
			if (!ownsConnection || configurationApplyUnknown)
			{
				retryingSystemProxy = false;
				Set(WithProxyObservation(Snapshot, SystemProxyObservation.Unknown, true));
				throw new InvalidOperationException(Strings.ProxyRecoveryRequires);
			}
			// A missing mixed port becomes 0 here.
			port = connectionMixedPort ?? 0;
		}

		using var procedure = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
		procedure.CancelAfter(ProxyRetryTimeout);
		try
		{
			if (service is not AdaptiveConnectionService adaptive ||
				!await adaptive.PreserveLocalStateAsync(generation, procedure.Token) ||
				procedure.IsCancellationRequested)
			{
				throw new InvalidOperationException(Strings.ConnectionCoreUnreachable);
			}

			await NetworkConnectionService.ConfirmListenerAsync(port, adaptive.ConnectionKey, procedure.Token);
			SystemProxyObservation observation = await Task.Run(() => ReadProxyObservation(proxy.Port), procedure.Token);
			if (observation == SystemProxyObservation.Changed)
				throw new InvalidOperationException(Strings.ProxyChangedWhileRetrying);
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
			// The apply budget is the IPC request budget minus CopyBudget, which leaves room
			// inside the request timeout.
			applicationCommand.CancelAfter(JsonIpcClient.RequestBudget - CopyBudget);
			if (!await ApplyProxyOwnershipToCurrentAsync(true, $"{generation:X16}:{Snapshot.ApiEpoch}", applicationCommand.Token))
				throw new InvalidOperationException(Strings.LocalProxyNoLongerApplies);
		}
		catch (Exception ex) when (ex is not OperationCanceledException ||
			(ct.IsCancellationRequested || stopping.IsCancellationRequested))
		{
			bool staleGeneration = false;
			lock (recoveryGate)
			{
				if (IsCurrentConnection(generation) && successfulConnection == generation)
				{
					try
					{
						Set(WithProxyObservation(Snapshot, ReadProxyObservation(proxy.Port), true));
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
			if (staleGeneration) throw new InvalidOperationException(Strings.RetryIgnoredStaleGeneration);
			throw;
		}
		finally
		{
			lock (recoveryGate) retryingSystemProxy = false;
		}
	}

	internal async Task MonitorConnectionOnceAsync(CancellationToken ct)
	{
		// Monitoring is skipped entirely unless the core binary's identity is Trusted.
		if (EvaluateCoreBinaryIdentity() != CoreBinaryIdentity.Observation.Trusted) return;
		BeginConnectionOwnershipMonitoring();
		long generation = 0;
		int mixedPort = 0;
		bool statusIsCurrent = false;
		bool statisticsIsCurrent = false;
		try
		{
			generation = Volatile.Read(ref connectionGeneration);
			if (!ownsConnection || service is not AdaptiveConnectionService adaptive) return;
			AdaptiveConnectionService.ApiSnapshot confirmed = await adaptive.AvailabilityAsync(ct);
			if (confirmed is null) return;
			bool compatibilityStale = !adaptive.CoreCompatibilityIsCurrent(confirmed);
			// The listener is rebound only when the environment reports that it should be, and
			// only after a verified API or when recovery asks for it.
			if ((confirmed == AdaptiveConnectionService.ApiSnapshot.Verified ||
					recovery.ShouldRebindListener(compatibilityStale)) &&
				await (connectionEnvironment?.ShouldRebindCurrentListenerAsync(ct) ??
					Task.FromResult(false)))
			{
				if (adaptive is NetworkConnectionService network)
					network.AbandonListenerBinding();
				adaptive.InvalidateApi();
				if (await adaptive.PrepareForConfigureAsync(generation, ct) &&
					await adaptive.AvailabilityAsync(ct) is { } rebound)
				{
					mixedPort = connectionMixedPort ?? 0;
					await ClaimListenerAsync(mixedPort, rebound.ApiKey!, ct);
					ownershipLost = false;
					successfulConnection = generation;
					statusIsCurrent =
						await TryInitializeMonitoredStatusAsync(generation, mixedPort, preserveCoreLogs: true, ownsProxyRecovery: false, ct);
				}
				else
				{
					return;
				}
			}
			else
			{
				// Port preference is the preview port, then the active port, then the recorded
				// port, with 0 as the fallback.
				mixedPort = Snapshot.PreviewMixedPort ?? Snapshot.ActiveMixedPort ?? connectionMixedPort ?? 0;
				await ClaimListenerAsync(mixedPort, confirmed.ApiKey!, ct);
				ownershipLost = false;
				successfulConnection = generation;
				statusIsCurrent = compatibilityStale;
			}

			await ReportOwnershipLossAsync(generation, mixedPort, ct);
			if (ownershipLost) return;
			if (NodeGroupSnapshot.Live(Snapshot.NodeGrouping, Snapshot.Nodes))
				SetNodeHealth(Snapshot.Nodes, checkingHealth: true);

			MemoryStream statisticsBuffer = new();
			ApiEvidence statisticsStatus = await SnapshotJsonGateway.ReadJsonAsync(
				adaptive.Transport, statisticsBuffer,
				new ConnectionStatisticsRequest { Type = MessageTypes.StatsGet, ApiKey = adaptive.ApiKey, Epoch = adaptive.Epoch },
				ct);
			// An empty buffer means no reply to judge, so the state is left unchanged instead of
			// being marked unavailable.
			if (statisticsBuffer.Length == 0) return;
			if (statisticsStatus == ApiEvidence.Verified)
			{
				JsonObject statistics = BoundedResponseObject(statisticsBuffer.ToArray());
				// Statistics from another epoch are rejected so that data from a previous core
				// instance is never shown.
				if (statistics[JsonNames.Type]?.GetValue<string>() != MessageTypes.StatsData ||
					statistics[JsonNames.Epoch]?.GetValue<long>() is not { } epoch || epoch != adaptive.Epoch)
					throw new InvalidOperationException(Strings.CoreStatisticsVersionMismatch);
				DateTimeOffset sampleAt = DateTimeOffset.UtcNow;
				Confirmation authenticity = await VerifyCoreStatisticsAuthenticityAsync(statistics, adaptive.MachineKeyManifest!);
				// Statistics that fail authentication clear the shown connections and rates;
				// authentication being unavailable is handled as missing statistics.
				if (authenticity != Confirmation.Verified && authenticity != Confirmation.Unavailable)
				{
					lastConnectionSample = default;
					Set(Snapshot with {
						Connections = Array.Empty<ConnectionItem>(), UploadRate = "--", DownloadRate = "--",
						Notice = Snapshot.Notice is null ? Strings.CoreStatisticsUnauthenticated :
							$"{Snapshot.Notice}{Environment.NewLine}{Strings.CoreStatisticsUnauthenticated}"
					});
				}
				else if (authenticity == Confirmation.Unavailable)
				{
					MarkCoreStatisticsUnavailable();
				}
				else
				{
					ConnectionCollection collection = statistics[JsonNames.Connections] ??
						throw new InvalidOperationException(Strings.RealTimeConnectionsGuardUsagePaths);
					PreviousConnection[] previous = [.. Snapshot.Connections
						.Select(connection => new PreviousConnection(
							connection.Id, connection.ReceivedBytes, connection.SentBytes))];
					// Rates are derived from the previous byte counts and the previous sample
					// time, so lastConnectionSample is advanced only after use.
					ConnectionItem[] connections = collection.ForDisplay(previous,
							lastConnectionSample, sampleAt);
					lastConnectionSample = sampleAt;
					StringBuilder statisticsNotice = new();
					UnconfirmedConnectionMetadata(statisticsNotice);
					ClientSnapshot current = WithConfigurationWarnings(Snapshot with {
						Connections = connections,
						UploadRate = collection.SentRate == 0 ? "0 B/s" : RateText(collection.SentRate),
						DownloadRate = collection.ReceivedRate == 0 ? "0 B/s" : RateText(collection.ReceivedRate),
						Notice = statisticsNotice.Length == 0 ? null : statisticsNotice.ToString()
					});
					Set(current with { Diagnostics = diagnostics.Snapshot });
				}
			}
			else
			{
				MarkCoreStatisticsUnavailable();
			}
			statisticsIsCurrent = true;
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Faults after both status and statistics were refreshed are ignored; otherwise the
			// configuration is revoked only if the controller is confirmed unavailable.
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (ResponseJsonCancelledException) when (!ct.IsCancellationRequested)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (JsonException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (OverflowException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (Dordator.Shared.ProtocolException ex) when (!ct.IsCancellationRequested && !ProtocolMalformation.IsOversize(ex))
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (IOException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (SocketException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (System.Net.Http.HttpRequestException)
		{
			// HTTP failures revoke without first checking that the controller is available.
			if (statusIsCurrent && statisticsIsCurrent) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
	}

    public async Task<IReadOnlyList<AnnouncementItem>> FetchAnnouncementsAsync(CancellationToken cancellationToken = default)
    {
        var client = await RequireBackendAsync(cancellationToken).ConfigureAwait(false);
        var resolution = await client.ResolveAsync(null, cancellationToken).ConfigureAwait(false);
        var node = new Client.Backend.Access.DefaultAccessNode(
            resolution.Service,
            new Client.Backend.Access.GatewayClient(resolution.Service),
            maximumAttempts: backendDiscovery.MaximumAttempts,
            memberCooldown: backendDiscovery.CooldownPeriod);
        var announcements = await node.Announcements(cancellationToken).ConfigureAwait(false);
        return announcements.Select(static value => new AnnouncementItem(
                value.Identifier,
                value.Blocks,
                value.Title,
                value.Text,
                value.Scope == AccessAnnouncementScope.PreLogin,
                value.BeforeLogin,
                value.Popup,
                value.Published,
                value.Current
            )).ToArray();
    }

    private async Task<long> LoginAccountAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        var publicAddress = request.Find(baa.dli.avX()) ?? request.Find(baa.dli.avY()) ?? throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.avZ()));
        LoginIdentifierKind identifierKind = LoginIdentity.Classify(publicAddress);
        if (identifierKind == LoginIdentifierKind.Unknown)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awa()));
        }

        string? indexCode = request.Find(baa.dli.awb());
        string? imageCode = request.Find(baa.dli.awc());
        if (string.IsNullOrWhiteSpace(request.VisibleImageCaptcha))
        {
            imageCode = null;
        }

        var options = Snapshot.AccountOptions;
        if (indexCode is not null && options.ImageCaptchaRequired != true && options.EmailCodeRequired != true)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awd()));
        }

        if (options.ImageCaptchaRequired == true && indexCode is null)
        {
            if (string.IsNullOrWhiteSpace(indexCode) ||
                imageCode is not { Length: >=4 and <=6 } || !char.IsAsciiDigit(imageCode[0]))
            {
                throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awe()));
            }
        }
        if (options.EmailCodeRequired == true && request.Find(baa.dli.awf()) is { } emailCode &&
            string.IsNullOrWhiteSpace(emailCode))
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awg()));
        }
        long visibleIntent = request.VisibleIntent;
        // The intent is rotated before the scope is captured. The scope therefore carries the new
        // ticket, and any login or refresh already in flight sees a mismatch and abandons its
        // writes.
        long ticket = InvalidateAuthenticationIntent(ClientAction.Login);
        var scope = CaptureAuthentication(client);
        PanelSession result;
        try {
            // The caller token is linked with controller shutdown. A cancellation caused by
            // shutdown is rethrown against the caller token so that callers see their own token on
            // the exception.
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token); var operationToken = operationCancellation.Token;
            CheckAuthentication(scope, operationToken);
            result = await client.Accounts.LoginAsync(request, operationToken).ConfigureAwait(false);
            CheckAuthentication(scope, operationToken);
        } catch (OperationCanceledException cancelled) when (cancelled.CancellationToken == stopping.Token) {
            throw new OperationCanceledException(cancelled.Message, cancelled, ct);
        }
        // Remembering is only attempted when the request came from a visible sign-in (intent
        // greater than zero). A background or automated login counts as remembered without
        // touching credential storage.
        bool remember = visibleIntent <= 0 || await PersistSessionChoiceCoreAsync(scope, result, true, ct, client).ConfigureAwait(false) is RememberResult.Saved or RememberResult.Cleared;
        // A newer authentication change has won the race. When only the account identity moved,
        // the server session just created is logged out so it does not linger. A failed logout is
        // ignored because the result is discarded anyway.
        if (!AuthenticationIsCurrent(scope))
        {
            if (AuthenticationIsCurrent(scope with { AccountIdentity = Snapshot.AutomationAccountIdentity }))
            {
                try { await client.Accounts.LogoutAsync(result).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        accountSession = result;
        backendScope ??= client.GatewayBinding;
        // Remembering could not be saved, so stale remembered material is cleared. A later launch
        // must not restore a session that this sign-in chose not to keep.
        if (!remember)
        {
            await DisableRememberingAsync(scope, client).ConfigureAwait(false);
        }
        // Clearing remembered material awaits storage, so the scope is checked again before the
        // remember flag is published.
        if (!AuthenticationIsCurrent(scope))
        {
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        rememberCurrentSession = remember;
        return ticket;
    }

    private async Task SendEmailCodeAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        string address = request.RequireText(baa.dli.axi());
        try
        {
            var site = await client.ResolveAsync(null, ct).ConfigureAwait(false);
            await site.Service.Email(ct).Send(address, ct).ConfigureAwait(false);
        }
        catch (PanelRequestException)
        {
            throw;
        }
        catch (HttpRequestException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axj(), error, retryable: true);
        }
        catch (TimeoutException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axk(), error, retryable: true);
        }
        catch (InvalidDataException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (JsonException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (AccessDataException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (ServiceFailureException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axm(error.Message), error, retryable: error.Retryable);
        }
    }
}
