using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Routing settings checks and the profile validation before a save.
public sealed partial class ClientController
{
    /// <summary>
    /// Skips the checks when routing settings are unchanged. Otherwise the account must still
    /// match, and with no profile, template and override fields must stay unchanged.
    /// </summary>
    private void ValidateRoutingSettingsChange(ClientRequest request)
    {
        var settings = request.Settings ??
            throw new InvalidOperationException(L.T(L.SubmittedDataBroken));
        if (CustomRoutingRules.SameSettings(Snapshot.Settings, settings))
        {
            return;
        }
        if (request.ExpectedAccountIdentity is {} expectedAccount &&
            expectedAccount != Snapshot.AutomationAccountIdentity)
            throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
        if (Snapshot.ProfileId.Length == 0)
        {
            if (!string.IsNullOrEmpty(request.Id) ||
                !string.IsNullOrEmpty(request.ExpectedProfileRevision))
            {
                throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
            }
            if (settings.TemplateContent !=
                    Snapshot.Settings.TemplateContent ||
                settings.TemplateIncludeDirect !=
                    Snapshot.Settings.TemplateIncludeDirect ||
                settings.ConfigOverride !=
                    Snapshot.Settings.ConfigOverride)
            {
                throw new InvalidOperationException(
                    L.T(L.ValidationRejected));
            }
            CustomRoutingRules.ValidateWithoutProfile(
                settings,
                ProfileRepository.Parse);
            return;
        }
        var profile = CurrentProfile;
        // Managed profiles cannot change template or override fields.
        if (profile.IsManaged &&
            (settings.TemplateContent !=
                    Snapshot.Settings.TemplateContent ||
                settings.TemplateIncludeDirect !=
                    Snapshot.Settings.TemplateIncludeDirect ||
                settings.ConfigOverride !=
                    Snapshot.Settings.ConfigOverride))
        {
            throw new InvalidOperationException(
                L.T(L.ValidationRejected));
        }
        // The request must target the current profile revision, so edits based on an older
        // revision are rejected.
        if (request.Id != profile.Id ||
            request.ExpectedProfileRevision !=
                ConfigurationEditing.Revision(profile))
        {
            throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
        }
        // Non-rule modes also get profile-independent rule validation before profile validation.
        if (settings.Mode != ProxyGroupKinds.RuleMode)
        {
            CustomRoutingRules.ValidateWithoutProfile(
                settings,
                ProfileRepository.Parse);
        }
        ProfilePreparation.ValidateForSave(
            profile,
            settings);
    }

    /// <summary>
    /// Bumps the intent first so validations that finish after cancellation are seen as superseded.
    /// </summary>
    private void CancelSemanticValidation()
    {
        Interlocked.Increment(ref semanticValidationIntent);
        foreach (var cancellation in semanticValidations.Keys)
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    private Task<SaveConfigurationValidation> ValidateProfileForSaveAsync(
        StoredProfile profile,
        ClientSettings settings,
        CancellationToken ct,
        string? preparedConfiguration = null,
        string[]? auditedWarnings = null,
        string? coreVersion=null)
        => ValidateProfileForSaveCoreAsync(
            profile,
            settings,
            ct,
            preparedConfiguration,
            auditedWarnings,
            prepareDefaultGeo: true,
            importGroupDefinitions: null,
            coreVersion: coreVersion);

}
