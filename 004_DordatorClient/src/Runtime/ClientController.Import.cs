using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using YamlDotNet.Core;
namespace Dordator.Client.Runtime;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private const int MaxResponseBytes = 16 * 1024 * 1024;
	private async Task<(GeoResourceSnapshot Snapshot, IReadOnlyList<GeoResourceSource> Sources)> ConfigurationSources(
		System.Text.Json.Nodes.JsonObject configuration,
		ClientSettings settings,
		CancellationToken caller,
		bool includeCached)
	{
		var urls = GeoResourceSources.Resolve(configuration, settings.GeoUrls);
		var snapshot = HasGeoStore()
			? await GeoStore.ReadAsync(caller)
			: new GeoResourceSnapshot("", [], false, []);
		// The configuration is cloned so the geodata-mode flag can be set for the requirement check
		// without altering the caller's object.
		var scoped = (System.Text.Json.Nodes.JsonObject)configuration.DeepClone();
		var selection = snapshot.Selections.FirstOrDefault(s =>
			s.Kind == GeoResourceKind.Mmdb && s.Origin == GeoResourceOrigin.Local);
		if (selection is not null)
			scoped[ConfigurationPaths.GeoUpdateDefaultSchemaKey] = selection.Format == GeoResourceFormatKind.GeoIp2Mmdb;
		var required = ConfigurationSemanticValidation.RequiredGeoData(scoped);
		var check = required.Contains(
			GeoResourceTransfer.Database.FileName, StringComparer.Ordinal);
		using GeoResourceLease? lease = HasGeoStore()
			? await GeoStore.AcquireAsync(
				snapshot.Revision, check, null, caller,
					scoped[ConfigurationPaths.GeoUpdateDefaultSchemaKey]?.GetValue<bool>() ?? false,
					includeCached ? urls : null)
			: null;
		var sources = urls.Select(scoped[ConfigurationPaths.GeoUpdateDefaultSchemaKey]?.GetValue<bool>() ?? false,
			required.Contains(GeoFileNames.Asn, StringComparer.Ordinal));
		var usable = new List<GeoResourceSource>();
		foreach (var name in required)
		{
			// A required name is already covered when a leased custom resource has that file name.
			if (lease?.CustomResources.Any(item => string.Equals(GeoResourceTransfer.FileName(
				item.Descriptor), name, StringComparison.Ordinal)) == true)
				continue;
			if (await ConfigurationSemanticValidationRunner.HasBundledGeoAsync(name, caller))
				continue;
			// Single throws unless exactly one resolved source carries the required name.
			var source = sources.Single(s => string.Equals(s.FileName, name, StringComparison.Ordinal));
			// A selection that uses the same name under a different kind conflicts with this
			// source, so resolution stops.
			if (snapshot.Selections.Any(selected => selected.Kind != source.Kind
				&& string.Equals(selected.SourceName, source.FileName, StringComparison.Ordinal)))
				throw new InvalidDataException(Text.GeoAssetConflict);
			usable.Add(source);
		}
		return (snapshot, usable);
	}
	private async Task WaitDiagnosticsSettledAsync()
	{
		// Waiting is capped at one second and any failure is ignored, so a stalled flush never
		// blocks the caller.
		try { await diagnostics.FlushAsync().WaitAsync(TimeSpan.FromSeconds(1));
		} catch (Exception) { }
	}

async Task SaveCoreAsync(
        string? url, string? text, ManualShareSummary? summary,
        IReadOnlyList<string>? importWarnings, string? name,
        SubscriptionDownloadOptions? downloadOptions, IReadOnlyList<ProviderSourceId>? fileSources,
        Guid? importRequestId, Action? validateCommit, CancellationToken ct)
{
	validateCommit?.Invoke();
	var checkAuditCommit = CaptureFieldAuditCommitGuard(ct);
	var settings = Snapshot.Settings;
	var accountIdentity = Snapshot.AutomationAccountIdentity;
        var manual = url is null ? ProfilePreparation.ParseManualImport(text!) : null;
        var configuration = manual?.Configuration ?? ImportSource(text, out text);
        if (manual is not null)
		{
			text = configuration.ToJsonString();
			summary = manual.Summary;
			// The size limit applies to the re-serialized manual configuration, measured in UTF-8
			// bytes, e.g. 16 MiB is 16,777,216 bytes.
			if (Encoding.UTF8.GetByteCount(text) > MaxResponseBytes)
				throw new InvalidDataException(L.T(StringKey.ConfigurationImportTooLarge));
			importWarnings = (importWarnings ?? []).Concat(ProfilePreparation.ImportWarnings(manual)).Distinct(StringComparer.Ordinal).ToArray();
		}
        StoredProfile? existing = null;
        // Only unmanaged, account-free, unsynced profiles with the same source URL (ordinal, so
        // null matches null for manual imports) are candidates; the first whose parsed content
        // matches is reused.
        foreach (var candidate in profiles)
        {
            ct.ThrowIfCancellationRequested();
            if (candidate.IsManaged || candidate.AccountScope is not null
                || candidate.PublicSyncMetadataJson is not null
                || !string.Equals(candidate.SourceUrl, url, StringComparison.Ordinal))
                continue;
            JsonObject candidateConfiguration;
            try
            {
                candidateConfiguration = ImportSource(ProfileFileResources.Content(candidate), out _);
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
                or JsonException or YamlException)
            {
                // A candidate whose stored content can't be read or parsed is skipped instead of
                // failing the whole save.
                continue;
            }
            if (SameImportSource(configuration, candidateConfiguration, ct))
            {
                existing = candidate;
                break;
            }
        }
        var stored = existing ?? new StoredProfile(
            Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(name) ? L.T(StringKey.ConfigurationDefaultName) : name.Trim(),
            text!, url, false, null, DateTimeOffset.UtcNow)
        { SubscriptionDownload = url is null ? null : downloadOptions };
        // Files are installed only for a genuinely new brand-new stored
        // profile; an URL-deduped reuse never takes the replacement's files
        // (the existing profile already owns its resources).
        var resourceStage = existing is null && fileSources is { Count: > 0 }
            ? new ProfileFileResources.Stage(stored, repository.ResourceDirectory, fileSources)
            : null;
        try
        {
            if (resourceStage is not null) stored = resourceStage.Profile;
            var revision = ConfigurationEditing.Revision(stored);
		// Validation runs with custom rules and groups cleared; the stored groups are passed
		// separately as a bundle.
		var previewSettings = settings with
		{
			CustomRules = "",
			CustomProxyGroups = ""
		};
        if (url is null)
            ProfilePreparation.ValidateForSave(stored, previewSettings);
        else ProfilePreparation.CheckSubscriptionSource(configuration);
		using var validation = url is null
            ? await ValidateProfileForSaveCoreAsync(
				stored, previewSettings, ct, null, null, true,
				importGroupDefinitions: settings.CustomProxyGroups)
        : null;
		// Once validation runs, its token replaces the caller's, so later saves observe
		// cancellation from either source.
		ct = validation?.Token ?? ct;
        var warnings = (importWarnings ?? [])
        .Concat(validation?.Warnings
        ?? SavedSubscriptionWarnings(stored, previewSettings))
            .Distinct(StringComparer.Ordinal).ToArray();
        // The commit guard runs again because the awaits above may have taken long enough for the
        // state it checks to change.
        validateCommit?.Invoke();	// re-check after the (possibly long) awaits above
        checkAuditCommit();
        if (existing is null)
        {
            var updated = profiles.Append(stored).ToList();
            await repository.SaveAsync(updated, ct, validateCommit + checkAuditCommit);
            // Staged files are committed only after the profile list is saved, and the in-memory
            // list is replaced last, so a failed save leaves both unchanged.
            resourceStage?.Commit();
            profiles = updated;
        }
        if (importRequestId is { } requestId)
            PublishProfileImport(new ProfileImportResult(
				requestId, accountIdentity, stored.Id, summary!, warnings, true)
			{ ReusedExisting = existing is not null });
		lock (rewriteCacheStateLock)
                if (Snapshot.AutomationAccountIdentity == accountIdentity)
                    Snapshot = Snapshot with { Notice = WithFieldWarnings(existing is null
                    ? L.T(StringKey.ConfigurationImportSuccess)
                    : L.T(StringKey.ConfigurationImportReusedStored), warnings) };
        UpdateProfiles();
        }
        finally { resourceStage?.Dispose(); }
}
}
