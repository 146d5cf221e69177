// The configuration editor's jobs: ExecuteConfigurationEditAsync and CommitProfileEditAsync
// (moved out of ClientController.StateAndConstruction.cs).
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
			(Snapshot.Operator is null &&
			 request.Kind == ClientRequestKind.ConfigurationSemanticDryRun ? ConfigurationHelperKind.SemanticValidation : null);
		if (helper is not null)
		{
			await ExecuteConfigurationHelperAsync(request, selected, helper.Value, ct);
			return;
		}

		await (request.Kind switch
		{
			ClientRequestKind.LoadProfileEditor => EditConfigurationAsync(request, ct),
			ClientRequestKind.RenameProfileFolder => EditConfigurationAsync(request, ct),
			ClientRequestKind.DeleteProfileFolder => EditConfigurationAsync(request, ct),
			ClientRequestKind.RequestProfileSwitch => EditConfigurationAsync(request, ct),
			ClientRequestKind.ConfirmProfileSwitch => EditConfigurationAsync(request, ct),
			ClientRequestKind.ExportProfileFolder => EditConfigurationAsync(request, ct),
			ClientRequestKind.UndoProfileEdits => EditConfigurationAsync(request, ct),
			ClientRequestKind.RedoProfileEdits => EditConfigurationAsync(request, ct),
			ClientRequestKind.SwitchProfileEditorDocument => EditConfigurationAsync(request, ct),
			ClientRequestKind.CloseProfileEditorDocument => EditConfigurationAsync(request, ct),
			ClientRequestKind.PreviewManagedNodeChanges => EditConfigurationAsync(request, ct),
			ClientRequestKind.ClearProfileImportResult => EditConfigurationAsync(request, ct),
			ClientRequestKind.ReloadProfileEditor => EditConfigurationAsync(request, ct),
			ClientRequestKind.InspectConfigurationField => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationFieldAudit => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationSemanticValidate => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ConfigurationSemanticDryRun => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.ValidateConfigurationSemantics => ExecuteFieldAuditAsync(request, selected, ct),
			ClientRequestKind.AddEditableNode => EditConfigurationAsync(request, ct),
			ClientRequestKind.UpdateEditableNode => EditConfigurationAsync(request, ct),
			ClientRequestKind.DeleteEditableNode => EditConfigurationAsync(request, ct),
			ClientRequestKind.SaveEditableNodes => EditConfigurationAsync(request, ct),
			ClientRequestKind.AddProfileChain => EditConfigurationAsync(request, ct),
			ClientRequestKind.UpdateProfileChain => EditConfigurationAsync(request, ct),
			ClientRequestKind.DeleteProfileChain => EditConfigurationAsync(request, ct),
			ClientRequestKind.SaveProfileChains => EditConfigurationAsync(request, ct),
			ClientRequestKind.PreviewProfileChain => EditConfigurationAsync(request, ct),
			ClientRequestKind.EditConfigurationDocument => EditConfigurationAsync(request, ct),
			ClientRequestKind.SaveConfigurationDocument => EditConfigurationAsync(request, ct),
			ClientRequestKind.SaveNodeMetadataMigrationDraft => EditConfigurationAsync(request, ct),
			ClientRequestKind.ClearNodeMetadataMigrationDraft => EditConfigurationAsync(request, ct),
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
			StoredProfile saved = await StoreProfileEntryAsync(prepared, ct);
			profiles.RemoveAll(p => p.Id == saved.Id);
			profiles.Add(saved);
		}
		else
		{
			StoredProfile saved = await CreateProfileEntryAsync(prepared, InheritedGroupMemberships(previous), ct);
			// Route memory is moved to the new Id before the old profile is deleted, so lookups
			// for either Id still resolve while the delete is pending.
			RequestRouteMemory migratedRoutes = requestRoutes.Replaced(prepared.Id);
			System.Threading.Interlocked.Exchange(ref routeMemory, migratedRoutes);
			try
			{
				await DeleteProfileEntryAsync(previous.Id, saved, ct);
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
			// Every caller already holds it (ExecuteAsync), so it is not taken again here.
			if (Snapshot.ProfileId == previous.Id)
			{
				Snapshot = Snapshot with { ProfileId = saved.Id };
				await SavePreferencesAsync(ct);
			}

			// The list is updated only after the store has changed, so a failed save or create
			// leaves the list as it was.
			profiles.RemoveAll(p => p.Id == previous.Id);
			profiles.Add(saved);
		}

		// The window's profile list shows the stored list.
		UpdateProfiles();

		// Provider changes are committed only after the profile is stored; saving the intervals
		// runs in the background, and a failure there only reports a message.
		provider.Commit();
		RunTask(PersistProviderIntervals(ct), "Provider states could not be saved.");
		return provider.Warnings;
	}

}
