/*
 * Decides whether a signed-in session may keep working on stored access, and runs checks before
 * node, validation, purchase and registration actions. When a live access check fails, the client
 * can fall back to a saved managed access proof. After a node changes, saved node selections are
 * moved to the new node. Semantic validation runs again against the selected profile. Plan
 * purchases and registration input are checked before the backend is called. Every method reads
 * and replaces shared controller state: Snapshot, profiles, nodeSelections and the managed access
 * fields. Changes are published through Set.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Returns true only when every check below passes and the controller has switched to the
    /// stored proof. In all other cases it returns false and leaves access state unchanged.
    /// </summary>
    private async Task<bool> FallBackToStoredSessionAfterCachedAccessAsync(Exception error, CancellationToken ct)
    {
        // The fallback needs four things: an error that allows access fallback, a backend, a
        // cached session the user asked to remember, and a non-guest snapshot.
        if (!AllowsAccessFallback(error) || backend is null
            || accountSession is not { } cachedSession || !rememberCurrentSession || Snapshot.IsGuest)
            return false;
        // The captured scope is checked again with CheckAuthentication after the load and after
        // the profile-source check. This keeps a result from being applied to a different sign-in.
        var fallbackScope = CaptureAuthentication(backend);
        try
        {
            // Uses the proof already in memory. Only when there is none does it read one from the
            // managed access store in the client directory.
            var proof = managedAccessProof ?? await new ManagedAccessStore(directory).LoadAsync(ct);
            CheckAuthentication(fallbackScope, ct);
            var profile = profiles.FirstOrDefault(item => item.AccountScope is { } scope
                && scope.Equals(fallbackScope.AccountScope));
            // The proof must match the access service, the cached session and the profile of the
            // same account scope. The clock's progress must be known, access must not be blocked
            // at the current time, and no other account scope may already be active.
            if (proof is null || profile is null
                || !proof.Matches(AccessServiceScope, cachedSession, profile)
                || !proof.Access.Checked.ProgressKnown(accessClock())
                || proof.Access.Blocked(accessClock(), backend?.ConfirmedServerDate) is not null
                || CurrentAccountScope != null && CurrentAccountScope != profile.AccountScope)
                return false;
            var cachedAccount = purchaseAccount;
            // The cached purchase account must belong to the same subscription, derived from its
            // email. It must not be banned and must not be expired. Expiry is compared with the
            // confirmed server date when there is one, else with the proof's clock. For example,
            // an expiry one day before the server date rejects the fallback.
            if (cachedAccount is not null && (ManagedClient.SubscriptionId(cachedAccount.Email) != proof.Access.Subscription.Id
                || cachedAccount.Banned || cachedAccount.ExpiresAt is { } expiry
                && expiry < (fallbackScope.Client.ConfirmedServerDate ?? proof.Access.Now(accessClock()))))
                return false;
            // Parsing the profile and checking its subscription source may throw. Such an
            // exception leaves the method unless it counts as a credential storage failure.
            ProfilePreparation.CheckManagedSubscriptionSource(ProfileRepository.Parse(profile.Content));
            CheckAuthentication(fallbackScope, ct);
            if (managedResolution is null) return false;
            // An operator configuration takes precedence. The proof's managed configuration is
            // applied only when none is set.
            if (operatorConfiguration is null)
                ApplyManagedConfiguration(managedResolution, proof.Configuration);
            CurrentAccountScope = profile.AccountScope;
            managedAccess = proof.Access;
            managedAccessProof = proof;
            purchaseAccount = proof.Access.Account;
            managedAccessSubscription = workspaceSubscription = proof.Access.Subscription;
            ApplyAccountPresentation(proof.Access.Account);
            Set(Snapshot with
            {
                IsAccountReady = true,
                AccountNodeSyncFailed = false,
                AccountNodeSyncIssue = null,
                ProfileId = profiles.Any(item => !item.IsManaged && item.Id == Snapshot.ProfileId) ? Snapshot.ProfileId : profile.Id,
                Notice = L.T("Using the saved/current account's confirmed access")
            });
            UpdateProfiles();
            return true;
        }
        catch (Exception checkFailure) when (CredentialStorageFailure(checkFailure))
        {
            // Storage failures end as a warning and false, but only after the scope is confirmed
            // unchanged. Other exceptions propagate.
            CheckAuthentication(fallbackScope, ct);
            Set(Snapshot with { AuthenticationStorageWarning = L.LiteralTranslatedUtf8Text("U3RvcmVkIHN1YnNjcmlwdGlvbiBhY2Nlc3MgY2Fubm90IGJlIHJldXNlZC4=") });
            return false;
        }
    }

    /// <summary>
    /// Moves saved selections that pointed at the previous node to the current node, or removes
    /// them when current is null. Nothing happens when previous is empty, unchanged, or no groups
    /// are affected.
    /// </summary>
    private async Task ApplyExplicitNodeSelectionAsync(StoredProfile profile, string? previous, string? current, string[] affectedGroups, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(previous) || previous == current || affectedGroups.Length == 0) return;
        // Edits a copy. nodeSelections is replaced only after all groups are processed.
        var selections = new Dictionary<string, string>(nodeSelections, StringComparer.Ordinal);
        var globalKey = GlobalPinKey(profile);
        var pin = GlobalNodeSelection.Pin.Decode(selections.GetValueOrDefault(globalKey));
        var pinFollowed = false;
        // The global pin follows only if its last path entry and its target both name the previous
        // node. Example: path [a, b], previous b, current c becomes path [a, c] with c's target.
        if (pin?.Path is { Length: > 0 } committedPath && committedPath[^1] == previous
            && pin.Target == OfflineNodeInventory.TargetId(null, previous))
        {
            var key = SelectionKey(profile, L.LiteralTranslatedUtf8Text("RkxB"));
            if (current is null) { selections.Remove(key); selections.Remove(globalKey); }
            else { selections[key] = current; selections[globalKey] = JsonSerializer.Serialize(new GlobalNodeSelection.Pin([.. committedPath.SkipLast(1), current], OfflineNodeInventory.TargetId(null, current))); }
            AcceptNodeSelection(key);
            pinFollowed = true;
        }
        foreach (var group in affectedGroups)
        {
            // The fixed group was already rewritten together with the pin, so it is skipped here.
            if (group == L.LiteralTranslatedUtf8Text("RkxB") && pinFollowed) continue;
            var key = SelectionKey(profile, group);
            // Only entries still holding the previous node are changed. Selections already
            // pointing elsewhere are kept.
            if (selections.GetValueOrDefault(key) != previous) continue;
            if (current is null) selections.Remove(key); else selections[key] = current;
            AcceptNodeSelection(key);
        }
        nodeSelections = selections;
        // If saving fails, the in-memory selection stays in effect and only a notice is shown.
        try { await SavePreferencesAsync(ct); Set(Snapshot); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or Win32Exception)
        {
            Set(Snapshot with { Notice = L.T(L.LiteralTranslatedUtf8Text("VGhlIG5vZGUgc2VsZWN0aW9uIHdhcyBhcHBsaWVkIGZvciB0aGlzIHNlc3Npb24gYnV0IGNvdWxkIG5vdCBiZSBzYXZlZCBmb3IgZnV0dXJlIHNlc3Npb25zLg==")) });
        }
    }

    /// <summary>
    /// checkScope runs before and after validation so a stale result is discarded. Any leftover
    /// validation run is stopped first.
    /// </summary>
    private async Task ValidateLiveConfigurationAsync(Action checkScope, GeoResourceChange? change, CancellationToken ct)
    {
        checkScope();
        if (semanticValidationRunner.NeedsCleanup)
            await semanticValidationRunner.StopAsync(ct);
        // With no matching profile, or a managed profile of another account, an empty placeholder
        // profile is validated instead.
        var configuration = SemanticValidationInput(profiles.FirstOrDefault(p => p.Id == Snapshot.ProfileId
            && (!p.IsManaged || p.AccountScope == CurrentAccountScope))
            ?? new StoredProfile("preview", "Unsaved profile", "", null!, false, null!, DateTimeOffset.UtcNow));
        await semanticValidationRunner.ValidateAsync(configuration, GeoStore, ct, change);
        checkScope();
    }

    /// <summary>
    /// A geo change is checked against the selected profile's configuration; with no profile
    /// selected there is no configuration to check, so the check is skipped.
    /// </summary>
    internal Task ValidateGeoChangeAsync(GeoResourceChange change, Action checkScope, CancellationToken ct) =>
        profiles.Any(p => p.Id == Snapshot.ProfileId && (!p.IsManaged || p.AccountScope == CurrentAccountScope))
            ? ValidateLiveConfigurationAsync(checkScope, change, ct)
            : Task.CompletedTask;

    private async Task CheckPlanPurchaseAsync(PanelSession session, long id, string period, CancellationToken ct)
    {
        // The old presentation is captured before refreshing so price changes can be detected.
        var previousPlan = Snapshot.Plans.FirstOrDefault(item => item.Id == id.ToString(CultureInfo.InvariantCulture) && item.Period == period);
        await RefreshPurchaseAccountAsync(session, ct);
        var plans = await backend!.PlansAsync(session, id, ct);
        var element = plans.FirstOrDefault(plan => plan.ValueKind == JsonValueKind.Object
            && plan.TryGetProperty("id", out var value) && value.TryGetInt64(out var planValue) && planValue == id);
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(L.T("The selected plan is no longer available."));
        var presented = CreatePlanItems(element, purchaseAccount!).ToArray();
        var updated = Snapshot.Plans.ToList();
        var planId = id.ToString(CultureInfo.InvariantCulture);
        var index = updated.FindIndex(item => item.Id == planId);
        updated.RemoveAll(item => item.Id == planId);
        // Refreshed items replace the plan's old entries at the first old position. Example: first
        // old entry at index 2 means insertion at 2; no old entry means they are appended.
        updated.InsertRange(index < 0 ? updated.Count : index, presented);
        Set(Snapshot with { Plans = updated.ToArray() });
        var plan = presented.FirstOrDefault(item => item.Period == period)
            ?? throw new InvalidOperationException(L.T("The selected billing period is no longer available."));
        // When no reason is given, the exception carries no custom message.
        if (!plan.Available)
            throw new InvalidOperationException(plan.UnavailableReason is { } reason ? L.T(reason) : null);
        // Any change in price or purchase intent since the user saw the plan stops the purchase.
        if (previousPlan is not null
            && (previousPlan.PriceCents != plan.PriceCents || previousPlan.PurchaseIntent != plan.PurchaseIntent))
            throw new InvalidOperationException(L.T("The plan price has changed. Review the plan before purchasing."));
        await RefreshBlockingOrderAsync(session, ct);
        // An existing unpaid order blocks a new purchase.
        if (Snapshot.PendingOrder is { } pendingOrder)
            throw new InvalidOperationException(L.T("An unpaid order must be completed or cancelled first: ") + pendingOrder.Id);
        ct.ThrowIfCancellationRequested();
    }

    private async Task CheckRegistrationOptionsAsync(ManagedClient client, string email, string? emailCode, string? invite, CancellationToken ct)
    {
        var options = await LoadAuthenticationOptionsAsync(client, ct);
        if (options.RequiresWebRegistration)
            throw new InvalidOperationException(L.T("Registration is only available on the website."));
        if (options.EmailCodeRequired && string.IsNullOrWhiteSpace(emailCode))
            throw new InvalidOperationException(L.T("Enter the email verification code."));
        if (options.InviteRequired && string.IsNullOrWhiteSpace(invite))
            throw new InvalidOperationException(L.T("Enter an invite code."));
        if (options.EmailSuffixes.Count > 0)
        {
            var domain = Required(email, "email").Split('@').Last();
            if (!options.EmailSuffixes.Contains(domain, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.T("This email domain is not accepted for registration."));
        }
    }
}
