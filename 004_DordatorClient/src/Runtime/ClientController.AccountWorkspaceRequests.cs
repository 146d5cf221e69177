/*
 * Handles the signed-in account's workspace: it confirms registration details, follows sign-in
 * with a node sync, and prepares the workspace before account reads. It also loads the purchase
 * context, plans and orders, and loads and changes the commission (invitation) state. Most steps
 * capture CurrentAccountScope, and where relevant the authenticationIntent and backend instance,
 * before an await. They then return or throw if any of these changed, so results from an outdated
 * session never reach Snapshot. State is published by passing a `with` copy of Snapshot to Set,
 * and the purchase steps share fields such as blockingOrder, purchasePreviousPlanId,
 * purchaseResult and replacementPurchaseTraffic. Plan and order loads first run
 * EnsureAccountWorkspaceReadyAsync inside RetryWorkspaceReadOnceAfterExpiredContextAsync, and each
 * commission change ends by reloading the commission state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using T = Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// When mail-to-login is enabled the check is skipped. Otherwise the code is validated, and
    /// success clears Busy and the captcha site key. A backend failure sets a Notice chosen by
    /// error kind and is then rethrown as a Response error with one fixed message, so callers get
    /// one uniform failure while the user reads the specific notice. Cancellation not requested
    /// through ct, and a FormatException, become a generic response error without touching
    /// Snapshot.
    /// </summary>
    async Task ValidateRegistrationAsync(ManagedClient client,string email,string emailCode,string? invite,CancellationToken ct)
    {
        if(await client.MailToLoginIsEnabledAsync(ct).ConfigureAwait(false))return;
        const string message="Email verification required.";
        try
        {
            await client.ValidateEmailVerificationAsync(email,emailCode,invite,ct).ConfigureAwait(false);
            Set(Snapshot with{Busy="",CaptchaSitekey=null});
        }
        catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new BackendException(BackendErrorKind.Response,T.T("Could not confirm registration details. Try again."));}
        catch(BackendException error)
        {
            // An error that already carries the fixed message is rethrown unchanged, so the
            // current Notice is not replaced.
            if(error.Message==message)throw;
            // The captcha site key comes from the error, so a null key clears an earlier one. For
            // a declined entry the notice shows Code when present, otherwise Message; for example
            // Code null and Message "bad" shows "(bad)".
            Set(Snapshot with
            {
                Busy="",
                CaptchaSitekey=error.CaptchaSitekey,
                Notice=error.Kind==BackendErrorKind.Transport
                    ?T.T("Cannot connect to the managed access service. Check your network and try again.")
                    :error.Kind==BackendErrorKind.Response
                        ?T.T("Could not confirm registration details. Try again.")
                        :T.F("The service declined these details ({0}). Check the entries and try again.",error.Code??error.Message)
            });
            throw new BackendException(BackendErrorKind.Response,message,null,null);
        }
        catch(FormatException){throw new BackendException(BackendErrorKind.Response,T.T("Could not confirm registration details. Try again."));}
    }
    /// <summary>
    /// Runs after a login. It records the profile ids, refreshes managed nodes, and checks that the
    /// login is still the same attempt. New profiles may lead to a download refresh. This method
    /// owns the cancellation source: finally disposes it and clears loginNodeCancellation only if
    /// the field still points at this source, so a newer sync's source is left in place.
    /// </summary>
    async Task SynchronizeLoginNodesAsync(ManagedClient client,long intent,PanelAccount account,CancellationTokenSource cancellation)
    {
        try
        {
            // Ordinal set of profile ids taken before the refresh; any id missing from it
            // afterwards counts as a newly added profile.
            var before=new HashSet<string>(Snapshot.Profiles.Select(x=>x.Id),StringComparer.Ordinal);
            // Captured before the await, so the integrity update checks the account the refresh
            // was started for.
            var scope=CurrentAccountScope;
            await RefreshManagedAccountNodesAsync(cancellation.Token).ConfigureAwait(false);
            // The sync stops without downloads if a newer authentication intent started, the
            // backend client was replaced, or UpdateAccountIntegrity refuses the account.
            if(Volatile.Read(ref authenticationIntent)!=intent
                ||!ReferenceEquals(backend,client)
                ||!UpdateAccountIntegrity(client,scope,account,true))return;
            var settings=Snapshot.Settings;
            // Downloads are prepared only when the user picks configurations by hand
            // (ShowConfigSelection on, AutoUse off) and the refresh added at least one profile.
            if(settings.ShowConfigSelection&&!settings.AutoUse&&Snapshot.Profiles.Any(profile=>!before.Contains(profile.Id)))
            {
                List<ProfileBatch.Download> downloads;
                // Runs under the profile lock without committing. Each of the four listed failure
                // types cancels this sync's own token, reports the failure with the intent, and
                // ends the sync; other exceptions propagate.
                try{downloads=await WithProfileLock(()=>Task.FromResult(ProfileBatch.PrepareWithoutCommit(this)),cancellation.Token).ConfigureAwait(false);}
                catch(InvalidOperationException error){cancellation.Cancel();ProfileBatch.ReportPrepareFailure(this,error,intent);return;}
                catch(InvalidDataException error){cancellation.Cancel();ProfileBatch.ReportPrepareFailure(this,error,intent);return;}
                catch(IOException error){cancellation.Cancel();ProfileBatch.ReportPrepareFailure(this,error,intent);return;}
                catch(System.Text.Json.JsonException error){cancellation.Cancel();ProfileBatch.ReportPrepareFailure(this,error,intent);return;}
                // Checked again because the account or sign-in may have changed while the sync
                // waited for the profile lock.
                if(Volatile.Read(ref authenticationIntent)!=intent||!ReferenceEquals(backend,client)||CurrentAccountScope!=scope)return;
                var configuration=new JsonObject{["download_list"]=ProfileBatch.ConfigurationArray(downloads)};
                // Uses the same intent and token, so a later sign-in or a cancellation of this
                // sync also stops the refresh.
                await RefreshAsync(configuration,false,!Snapshot.IsPrivateProxyScope,intent,cancellation.Token).ConfigureAwait(false);
            }
        }
        catch(OperationCanceledException)when(cancellation.IsCancellationRequested){}
        finally
        {
            // Holding loginNodeSyncLock makes the check-and-clear of the shared field one step for
            // any other code taking this lock.
            lock(loginNodeSyncLock)
            {
                if(ReferenceEquals(loginNodeCancellation,cancellation))loginNodeCancellation=null;
                cancellation.Dispose();
            }
            // Runs from finally, so after a cancelled sync too, but schedules the managed refresh
            // only for the same non-guest authenticated session with an account scope.
            if(Volatile.Read(ref authenticationIntent)==intent
                &&ReferenceEquals(backend,client)
                &&Snapshot.IsAuthenticated
                &&!Snapshot.IsGuest
                &&CurrentAccountScope!=null)
                EnsureManagedRefreshScheduled();
        }
    }
    /// <summary>
    /// Passes typeof(T) and V() to Share along with the fetch. With releaseForRead false, fetch
    /// runs as given and the acquire wait is limited to WorkspaceGate.DefaultTimeout. With true,
    /// the wait is unbounded and the scope must validate ("Sign in first." otherwise). The fetch
    /// then runs under the local workspace exclusive lock, after read preemption has started on
    /// authenticatedAccountGate and queued exclusive acquisitions have been preempted; the
    /// preemption is disposed even when fetch throws.
    /// </summary>
    async Task<T> WorkspaceReadAsync<T>(bool releaseForRead,Func<Task<T>>fetch,AuthenticationScope?scope,CancellationToken ct,PanelSession? expectedSession=null)
    {
        var acquireTimeout=releaseForRead?Timeout.Infinite:WorkspaceGate.DefaultTimeout;
        return await Share<T>(typeof(T),V(),releaseForRead?async()=>
        {
            var current=ValidateScope(scope,expectedSession)??throw new InvalidOperationException("Sign in first.");
            var preemption=authenticatedAccountGate.BeginReadPreemption(ct);
            try{authenticatedAccountGate.PreemptQueuedExclusiveAcquisitions();return await WithLocalWorkspaceExclusiveAsync(async()=>(T)await fetch().ConfigureAwait(false),ct).ConfigureAwait(false);}
            finally{preemption.Dispose();}
        }:async()=>(T)await fetch().ConfigureAwait(false),scope,ct,expectedSession,acquireTimeout).ConfigureAwait(false);
    }
    /// <summary>
    /// Readies the account workspace for account-scoped reads. It refuses while profiles are
    /// refreshing and drops the temporary login profile. When needed it runs a guarded refresh of
    /// the purchase account, user, overview and nodes. It then reserves generations for the
    /// follow-up steps and cancels them in the settings store if any step fails.
    /// </summary>
    async Task EnsureAccountWorkspaceReadyAsync(CancellationToken ct,bool backgroundLogin=false)
    {
        // Thrown before any state changes, so an account switch never cuts into a running profile
        // operation.
        if(Snapshot.RefreshingProfileIds.Count>0)throw new InvalidOperationException(T.T("Wait for the profile operation to finish before switching accounts."));
        if(backend==null)return;
        CancellationTokenSource? deferredRevocation=null;
        var revokeDeferredOnFailure=false;
        lock(profileLock)
        {
            // Only the first LoginTemporary profile is removed; the profile list is persisted just
            // when one was found.
            var login=profiles.FirstOrDefault(x=>x.LoginTemporary);
            if(login!=null){profiles.Remove(login);PersistProfiles();}
        }
        var scope=CurrentAccountScope;
        var intent=Volatile.Read(ref authenticationIntent);
        // && binds before ||: the refresh runs when the account is not ready, or when a
        // subscription id exists and nothing blocks the workspace. For example, a ready account
        // with a block reason skips it.
        var refreshed=!Snapshot.IsAccountReady||workspaceSubscription?.Id!=null&&ManagedWorkspaceBlockReason()==null;
        if(refreshed)await SessionAuthenticationLifecycle.RunGuardedWaitAsync(
            activeSessionOperations,
            ct,
            supportingConfigurationReload,
            Snapshot.AccountOverviewApplied,
            async waitedForSessionWork=>{
                // The callback's flag tells whether the guarded wait had to wait for other session
                // work; the revocation path uses it below.
                ct.ThrowIfCancellationRequested();
                // Returns quietly if the backend was cleared or the account switched while
                // waiting.
                if(backend==null||CurrentAccountScope!=scope)return;
                var session=backend.SessionSnapshot;
                await RefreshPurchaseAccountAsync(session,ct).ConfigureAwait(false);
                if(CurrentAccountScope!=scope)return;
                // Editable nodes are kept aside only while no login downloads were committed
                // (counter zero), so they can be restored if the user fetch is rejected.
                var temporaryNodes=Volatile.Read(ref loginDownloadsCommitted)==0
                    ?Snapshot.EditableNodes
                    :null;
                AuthenticatedUserSnapshot user;
                try
                {
                    user=await backend.GetUserAsync(ct).ConfigureAwait(false);
                }
                catch(BackendException error)when(temporaryNodes!=null&&ClassifyPanelFailure(error) is{Kind:PanelFailureKind.Authentication})
                {
                    // On an authentication rejection the session is revoked through a guarded
                    // operation if one can begin. Failing that, the revocation is marked deferred,
                    // and when no session work was waited for it gets a token from `stopping`,
                    // which ct cannot cancel.
                    const string reason="Inventory refresh rejected account session";
                    var guardedRevocation=AuthenticationLifecycleOperation.Unavailable(reason);
                    if(activeSessionOperations.TryBegin(session,AuthenticationLifecycleOperationKind.UnauthorizedSessionRevocation,out var guardedOperation))
                        guardedRevocation=guardedOperation;
                    else if(waitedForSessionWork)revokeDeferredOnFailure=true;
                    else{deferredRevocation=CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);revokeDeferredOnFailure=true;}
                    await RevokeInvalidatedSessionAsync(backend,activeSessionOperations,authenticatedAccountGate,session,reason,()=>backend?.ClearSession(),guardedRevocation,deferredRevocation?.Token??ct,true,profileLock,cachedInvalidAccountKeys,invalidatedAccountKeys).ConfigureAwait(false);
                    // Restores the kept nodes and clears the notice; the refresh ends without an
                    // error.
                    Set(Snapshot with{EditableNodes=temporaryNodes,Notice=""},false);
                    return;
                }
                // Each CheckScope after an await aborts the refresh if the account switched during
                // that await.
                CheckScope(scope!);
                // IO or access errors while persisting become a "sign in again" message;
                // cancellation through ct is rethrown as is.
                try{backend.ClearSession();await WithPersistenceLockAsync(()=>Task.CompletedTask,ct).ConfigureAwait(false);}
                catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
                catch(IOException error){throw new InvalidOperationException("Your account was updated, but the new login session could not be saved. Sign in again.",error);}
                catch(UnauthorizedAccessException error){throw new InvalidOperationException("Your account was updated, but the new login session could not be saved. Sign in again.",error);}
                CheckScope(scope);
                // IsCurrent also compares the intent read before the wait, so a sign-in started
                // meanwhile ends with "Session expired."
                if(!SessionAuthenticationLifecycle.IsCurrent(backend,session,intent))throw new InvalidOperationException("Session expired.");
                // The overview is applied only after the scope and session checks have passed.
                ApplyAccountOverview(user.Account,user.Subscription);
                try{await RefreshManagedAccountNodesAsync(ct).ConfigureAwait(false);}
                catch(FormatException error){throw new BackendException(BackendErrorKind.Response,error.Message);}
                CheckScope(scope);
                // Persists and verifies the session with the current portal two-factor
                // requirement, then rechecks scope and session once more.
                await PersistAndVerifyAuthenticatedSessionAsync(backend,session,Snapshot.RequirePortalTwoFactor,ct).ConfigureAwait(false);
                CheckScope(scope);
                if(!SessionAuthenticationLifecycle.IsCurrent(backend,session,intent))throw new InvalidOperationException("Session expired.");
            },
            static ()=>{},
            static ()=>new OperationCanceledException()).ConfigureAwait(false);
        // A null block reason means the workspace is usable.
        var blocked=ManagedWorkspaceBlockReason();
        // Reservations exist only for an unblocked workspace. The field holds them while the steps
        // below run, and finally always resets it to null.
        AccountWorkspaceStrictGenerations=blocked==null?GenerationReservations():null;
        try
        {
        if(Snapshot.EditingProfileId.Length>0&&CurrentProfile.IsManaged)ClearStaleConfigurationEditor(null!);
        workspaceBlockedAccount=CurrentAccountScope is{}blockedScope&&
            accountProfiles.TryGetValue(blocked==null?(blocked==WorkspaceStatus.unavailableStatus?"unavailable":"guest"):blockedScope,out var blockedAccount)?blockedAccount:null;
        // A refused integrity update is reported as status still loading, which cancels the
        // reservations in the catch below.
        if(!UpdateAccountIntegrity(backend,scope,workspaceBlockedAccount,blocked==null))throw new InvalidOperationException("Account status is still loading.");
        ClearStaleConfigurationEditor(profiles.FirstOrDefault(p=>p.Id==Snapshot.ProfileId)!);
        // An initial profile is selected only when no configuration is active, and it is kept to
        // the strict account scope.
        if(string.IsNullOrEmpty(activeConfiguration))await SelectInitialProfileAsync(ct,backgroundLogin:backgroundLogin,strictAccountScope:true).ConfigureAwait(false);
        // The maintenance flag is handled once: login node work is cancelled, the flag is cleared,
        // and the new settings are persisted.
        if(Snapshot.NodeListMaintenanceRequired)
        {
            CancelLoginNodes();
            var after=Snapshot with{NodeListMaintenanceRequired=false};Set(after,false);
            PersistBackgroundSettings(after);
        }
        // A non-blank block reason clears the public workspace state.
        if(!string.IsNullOrWhiteSpace(blocked))ClearWorkspacePublicState(blocked);
        }
        catch
        {
            // Any failure cancels the reserved settings and profile generations before rethrowing.
            if(AccountWorkspaceStrictGenerations!=null)settingsStore.Cancel(new[]{AccountWorkspaceStrictGenerations.Settings,AccountWorkspaceStrictGenerations.Profiles});
            throw;
        }
        finally{AccountWorkspaceStrictGenerations=null;}
        // The snapshot is rebuilt when a deferred revocation was created during the refresh.
        if(deferredRevocation!=null)RefreshSnapshot();
    }

    async Task LoadPurchaseContextAsync(string? selectedId,CancellationToken ct)
    {
        // The window's plan list is Snapshot.Plans (.42 RefreshAccountPlansAsync fills it); the
        // purchase workspace below adds the blocking order, payment methods and the chosen plan.
        if(backend!=null)await RefreshAccountPlansAsync(selectedId==null?null:long.Parse(selectedId,System.Globalization.CultureInfo.InvariantCulture),ct).ConfigureAwait(false);
        // Purchase data needs a ready account and an unblocked workspace; otherwise only the plan
        // list above is refreshed.
        if(backend==null||!Snapshot.IsAccountReady||ManagedWorkspaceBlockReason()!=null)return;
        var scope=CurrentAccountScope;
        List<JsonElement> types;
        // An authentication failure leads to session validation and ends the load; other backend
        // failures propagate.
        try{types=await backend.GetPurchasableSubscriptionTypesAsync(ct).ConfigureAwait(false);}
        catch(BackendException error)when(ClassifyPanelFailure(error) is{Kind:PanelFailureKind.Authentication}){await ValidateSessionAfterUnexpectedResponseAsync(backend,scope,error,ct).ConfigureAwait(false);return;}
        if(CurrentAccountScope!=scope)return;
        var selected=selectedId==null?Snapshot.PurchaseSelectedPlanId:long.Parse(selectedId,System.Globalization.CultureInfo.InvariantCulture);
        // ChoosePlan receives the selected id, whether that id came from the snapshot (selectedId
        // null), and each type's id. A type without a numeric id contributes null.
        var action=PurchaseWorkspacePolicy.ChoosePlan(selected,selectedId==null,
            types.Select(type=>type.TryGetProperty("id",out var id)&&id.ValueKind==JsonValueKind.Number&&id.TryGetInt64(out var value)?value:default(long?)));
        // Only Plan and SingleAutomatic actions carry an id; any other action leaves nothing
        // selected.
        selected=action switch{PlanSelectionAction.Plan n=>n,PlanSelectionAction.SingleAutomatic n=>n,_=>null};
        // Only the first page of five orders is searched for a blocking order.
        var orders=await backend.FetchOrdersAsync(1,5,null,ct).ConfigureAwait(false);
        if(CurrentAccountScope!=scope)return;
        // The blocking order is the first of those with status 0; null when none has it.
        blockingOrder=orders.Records.Where(x=>Protocol.OptionalInt64(x,"status")==0).Select(x=>(JsonElement?)x).FirstOrDefault();
        // The previous plan is worked out only when a plan is selected, from the type ids and the
        // plan the blocking order requested.
        purchasePreviousPlanId=selected is{} selectedPlanId
            ?PurchaseWorkspacePolicy.PreviousPlan(selectedPlanId,
                types.Select(type=>type.TryGetProperty("id",out var id)&&id.ValueKind==JsonValueKind.Number&&id.TryGetInt64(out var value)?value:(long?)null),
                blockingOrder==null?null:PurchaseWorkspacePolicy.RequestedPlan(blockingOrder.Value))
            :null;
        // With no selection, the type list is shown with the editor open and every purchase field
        // reset, including an empty payment method list.
        if(selected==null)
        {
            purchasePreferentialBalance=purchaseResult=null;
            Set(Snapshot with{
                PurchasableTypes=types.Select(T=>new PurchasablePlanType(Protocol.RequiredInt64String(Protocol.RequiredInt64(T,"id")),Protocol.OptionalString(T,"name")??"",Protocol.OptionalBool(T,"can_renew"),Protocol.OptionalString(T,"general_intro")??"",Protocol.OptionalString(T,"member_intro")??"",null)).ToList(),
                PurchaseSelectedPlanId=null,PurchasePlans=[],PurchasePeriod="",PurchaseCoupon="",PurchaseEmailCode="",PurchaseCouponVerified=false,
                PurchasableEditorOpen=true,PendingOrder=blockingOrder==null?null:OrderSummary(blockingOrder.Value),PurchasePreviousPlanId=purchasePreviousPlanId,PaymentMethods=[],PurchaseSelectedPaymentMethodId=null,Notice=""},false);
            return;
        }
        var plan=await backend.GetPlanAsync(Protocol.RequiredInt64String(selected.Value),ct).ConfigureAwait(false);
        var settings=await backend.GetPaymentSettingsAsync(ct).ConfigureAwait(false);
        // A non-authentication failure leaves the methods list empty and the load goes on; an
        // authentication failure validates the session and stops.
        List<JsonElement> methods=[];try{methods=await backend.GetPaymentMethodsAsync(ct).ConfigureAwait(false);}catch(BackendException error)when(ClassifyPanelFailure(error) is{Kind:PanelFailureKind.Authentication}){await ValidateSessionAfterUnexpectedResponseAsync(backend,scope,error,ct).ConfigureAwait(false);return;}catch(BackendException){}
        if(CurrentAccountScope!=scope)return;
        // The CSRF token from payment settings is stored only after the scope check, so it never
        // lands on a switched account.
        backend.CurrentCsrfToken=settings.Csrf;
        var preservedPeriod=replacementPurchaseTraffic is {} traffic?PeriodForReplacementTraffic(plan,traffic):null;
        // The preserved replacement period wins. Otherwise "onetime_price" is used when
        // reset_traffic_method is present, not null and not 2, and a one-time price exists; for
        // example method 1 with a one-time price gives "onetime_price". Failing both, the first
        // period price key is used, and an empty result throws below.
        var period=preservedPeriod??(plan.TryGetProperty("reset_traffic_method",out var reset)&&reset.ValueKind!=JsonValueKind.Null&&Protocol.OptionalInt64(plan,"reset_traffic_method")!=2&&Protocol.OptionalInt64(plan,"onetime_price")!=null?"onetime_price":Protocol.PeriodPrices(plan,settings.Periods).Select(T=>T.Key).FirstOrDefault()??"");
        if(period.Length==0)throw new InvalidOperationException(T.T("Could not confirm price information."));
        // Kept for the order step, which adds these months to a replacement purchase.
        preferentialPurchaseMonths=PreferentialRenewalMonths(period);
        purchasePreferentialBalance=purchaseResult=null;
        // Payment methods without an id are skipped, and PurchasableEditorOpen keeps its current
        // value here.
        Set(Snapshot with
        {
            PurchasableTypes=types.Select(T=>new PurchasablePlanType(Protocol.RequiredInt64String(Protocol.RequiredInt64(T,"id")),Protocol.OptionalString(T,"name")??"",Protocol.OptionalBool(T,"can_renew"),Protocol.OptionalString(T,"general_intro")??"",Protocol.OptionalString(T,"member_intro")??"",null)).ToList(),
            PurchaseSelectedPlanId=selected.Value,PurchasePlans=PresentPlan(plan,purchaseAccount!).ToList(),PurchasePeriod=period,PurchaseCoupon="",PurchaseEmailCode="",PurchaseCouponVerified=false,
            PendingOrder=blockingOrder==null?null:OrderSummary(blockingOrder.Value),PurchasePreviousPlanId=purchasePreviousPlanId,
            PaymentMethods=methods.Where(T=>Protocol.OptionalInt64(T,"id")!=null).Select(T=>new PaymentMethodItem(Protocol.RequiredInt64String(Protocol.OptionalInt64(T,"id")!.Value),Protocol.OptionalString(T,"name")??"",Protocol.OptionalString(T,"payment")??"")).ToList(),
            PurchaseSelectedPaymentMethodId=null,Notice=""
        },false);
    }
    async Task RefreshPlansAsync(CancellationToken ct,long? selectedId=default)
    {
        // Without an account workspace (a guest, or access not read yet) only the window's plan
        // list is loaded.
        if(backend==null||workspaceSubscription?.Id==null){if(backend!=null)await RefreshAccountPlansAsync(selectedId,ct).ConfigureAwait(false);return;}
        // The workspace is readied, the purchase context loaded, access revalidated for a newly
        // selected blocked account, and purchase state pushed when a plan is chosen or plans
        // exist; the wrapper retries all of this once.
        await RetryWorkspaceReadOnceAfterExpiredContextAsync(async()=>
        {
            await EnsureAccountWorkspaceReadyAsync(ct).ConfigureAwait(false);
            await LoadPurchaseContextAsync(selectedId.HasValue?Protocol.RequiredInt64String(selectedId.Value):null,ct).ConfigureAwait(false);
            if(SelectAvailableBlockedAccount())await ValidateWorkspaceAccessAsync(ct).ConfigureAwait(false);
            if(SelectAvailablePlan()||Snapshot.PurchasePlans.Count>0)PushPurchaseState();
        },ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Yields detail rows lazily, so purchasePreviousPlanId and replacementPurchaseTraffic are read
    /// when the rows are enumerated; LoadPurchaseContextAsync enumerates them at once with ToList.
    /// </summary>
    IEnumerable<DetailItem> PresentPlan(JsonElement plan,PanelAccount account)
    {
        var used=PurchaseTrafficEstimator.BaseUsedBytes(account);
        // Falls back to the label "Traffic" when Money returns null.
        var balance=Money(Protocol.Cents(plan,"capacity_limit",new decimal(100)))??T.T("Traffic");
        yield return new(T.T("Package"),Protocol.OptionalString(plan,"name")??"",purchasePreviousPlanId==Protocol.RequiredInt64(plan,"id")?T.T("Current plan"):"");
        yield return new(T.T("Balance"),replacementPurchaseTraffic==null?balance:T.T("After conversion: ")+balance);
        yield return new(T.T("Current package traffic"),FormatBytes(used));
        foreach(var row in AddMoney(T.T("Past 7 days actual"),"recent_7d_actual_cents"))yield return row;
        foreach(var row in AddMoney(T.T("Past 30 days actual"),"recent_30d_actual_cents"))yield return row;
        // Remaining days are rounded up and at least 1. For example an expiry 2.3 days away gives
        // 3; a past or missing expiry gives 1.
        long remainingDays=1;
        if(account.ExpiresAt is {} expiry)remainingDays=Math.Max(1,(long)Math.Ceiling((expiry-DateTimeOffset.Now).TotalDays));
        // The series is used only when recent_series is a JSON array.
        decimal[]?series=plan.TryGetProperty("recent_series",out var raw)&&raw.ValueKind==JsonValueKind.Array?raw.EnumerateArray().Select(Protocol.Cents).ToArray():null;
        Bytes rate=PurchaseTrafficEstimator.ObservedDailyRate(series!,plan.TryGetProperty("recent_7d_actual_cents",out var d)?Protocol.Cents(d):null,plan.TryGetProperty("recent_30d_actual_cents",out d)?Protocol.Cents(d):null,plan.TryGetProperty("capacity_limit",out d)?Protocol.Cents(d):null)??default;
        // Rate rows and the estimate appear only for a positive observed rate.
        if(rate.Value>0)
        {
            yield return new(T.T("Observed usage rate"),FormatBytes(rate.Value)+"/"+T.T("day"),DisplayMode:DetailDisplayMode.Subtle);
            // Rate times remaining days; for example 2 GB a day over 3 days shows 6 GB.
            yield return new(T.T("Observed usage to expiry"),FormatBytes(rate.Value*remainingDays),DisplayMode:DetailDisplayMode.Subtle);
            var summary=PurchaseTrafficEstimator.Summarize(account,rate.Value,remainingDays);
            // The remainder is capped at long.MaxValue before formatting; the sufficiency's name
            // is shown as the row's note.
            yield return new(T.T("Estimated remainder at expiry"),FormatBytes(checked((long)BigInteger.Min(long.MaxValue,summary.EstimatedRemainderAtExpiry))),summary.Sufficiency.ToString());
        }
        foreach(var row in AddMoney(T.T("Plan price"),"capacity_limit"))yield return row;
        // One row per period price, with "-" where Money gives null.
        if(plan.TryGetProperty("prices",out var prices))foreach(var item in Protocol.PeriodPrices(plan))yield return new(T.T(PeriodTitle(item.Key)),Money(item.Value)??"-");
        // A plan not marked shown ends the rows here, so no sold-out row follows.
        if(!Protocol.OptionalBool(plan,"show")){yield return new(T.T("Sales status"),T.T("Unavailable"),T.T("This plan is not currently available for purchase."),Severity:DetailSeverity.Warning,DisplayMode:DetailDisplayMode.Caution);yield break;}
        // Sold out only when sold_out is literally true.
        if(plan.TryGetProperty("sold_out",out var full)&&full.ValueKind==JsonValueKind.True)yield return new(T.T("Sales status"),T.T("Sold out"),T.T("Current availability for this plan has been exhausted."),Severity:DetailSeverity.Warning,DisplayMode:DetailDisplayMode.Caution);
        // A money row of the plan, as the account's amounts are shown (AddMoneyDetail).
        List<DetailItem> AddMoney(string title,string name){var rows=new List<DetailItem>();AddMoneyDetail(rows,plan,name,title);return rows;}
    }
    /// <summary>
    /// Builds and places the order. A coupon is checked first and otherwise the stored ticket is
    /// used. Without a payment method the order is checked and finished at once. Otherwise checkout
    /// follows the payment type, the pending purchase is recorded, and polling starts.
    /// </summary>
    async Task ValidatePurchaseAsync(long id,string period,PanelSession session,CancellationToken ct)
    {
        long? CouponId=null;decimal discount=0;string ticket;
        // A coupon yields its id, discount and code, and the code replaces the stored ticket.
        if(Snapshot.PurchaseCoupon.Length>0)
        {
            var coupon=await backend!.CheckCouponAsync(Snapshot.PurchaseCoupon,id,Snapshot.PurchaseSelectedPlanId?.ToString(System.Globalization.CultureInfo.InvariantCulture),period,SessionScope(session),ct).ConfigureAwait(false);
            CouponId=Protocol.RequiredInt64(coupon.Value,"id");discount=Protocol.Cents(coupon.Value,"value",new decimal(100));ticket=Protocol.RequiredString(coupon.Value,"code");
        }
        else ticket=Snapshot.PurchaseTicket;
        var previous=Snapshot.PurchasePreviousPlanId;
        // A replacement conversion applies only when replacement traffic exists and its preserved
        // period for the re-fetched plan equals the chosen period; only then is the previous plan
        // id sent.
        var replacementConversion=replacementPurchaseTraffic is {} traffic&&
            PeriodForReplacementTraffic(await backend!.GetPlanAsync(Protocol.RequiredInt64String(id),ct).ConfigureAwait(false),traffic)==period;
        var preservedPreviousPlanId=replacementConversion?previous:null;
        var order=await backend!.SavePlanOrderAsync(id,period,Snapshot.PurchaseSelectedPaymentMethodId,ticket,SessionScope(session),ct,preservedPreviousPlanId).ConfigureAwait(false);
        // Keeps the verification and CSRF for the later purchase steps.
        purchaseResult=new PurchaseResult(order.Verification,order.Csrf);
        if(Snapshot.PurchaseSelectedPaymentMethodId==null)
        {
            var completed=await backend.CheckOrderAsync(order.Verification,order.Csrf,SessionScope(session),ct).ConfigureAwait(false);
            // Renewal months for a replacement are this period's months plus those saved while
            // loading; otherwise none are passed.
            await FinishPurchaseAsync(completed,id,CouponId,discount,preservedPreviousPlanId==null?null:PreferentialRenewalMonths(period)+preferentialPurchaseMonths,true,ct).ConfigureAwait(false);
            purchasePreferentialBalance=purchaseResult=null;
            await RefreshPurchaseAccountAsync(session,ct).ConfigureAwait(false);
            RebuildAssuranceContext();await RefreshOrdersAsync(ct,deferSessionRevocation:true).ConfigureAwait(false);
            // The savings notice appears only for a positive total: the coupon discount plus the
            // credit when a replacement was converted.
            var total=discount+(preservedPreviousPlanId==null?0:CreditForLongestPriceWindow(session));if(total>0)Snapshot=Snapshot with{Notice=T.F("Order completed. Saved {0} with the plan.",Money(total))};
            return;
        }
        var method=await backend.CheckoutAsync(order.Verification,Snapshot.PurchaseSelectedPaymentMethodId!.Value,order.Csrf,SessionScope(session),ct).ConfigureAwait(false);
        // Type 1 opens the QR address (empty if missing), type 2 the pay address, and type 3
        // renders the HTML result; another type opens nothing, but the pending purchase is still
        // recorded.
        if(method.PaymentType==1)Open(method.QrUrl??"",T.T("Finish payment"));
        else if(method.PaymentType==2&&method.PayUrl is not null)
        {
            // The payment page is fetched only without a notify address and when the pay address
            // is absolute https.
            if(method.NotifyUrl is not{Length:>0}&&Uri.TryCreate(method.PayUrl,UriKind.Absolute,out var payAddress)&&payAddress.Scheme==Uri.UriSchemeHttps)
            {
                var payment=await backend.FetchPaymentPageAsync(method.PayUrl,ct).ConfigureAwait(false);
                // HTML without a redirect is rendered at its confirmation address, or fails
                // without one; a redirect replaces the pay address that is opened.
                if(payment.RedirectUrl is null&&!string.IsNullOrWhiteSpace(payment.Html))
                {
                    var renderUrl=payment.ConfirmationUrl;
                    if(renderUrl is not null)await RenderPaymentHtmlAsync(payment.Html,renderUrl,SessionScope(session),ct).ConfigureAwait(false);
                    else throw new InvalidOperationException(T.T("Open the current payment page and finish the order."));
                }
                else if(payment.RedirectUrl is not null)method=method with{PayUrl=payment.RedirectUrl};
            }
            Open(method.PayUrl.Trim(),T.T("Finish payment"));
        }
        else if(method.PaymentType==3)
        {
            await CheckoutAndRenderHtmlResultAsync(order.Verification,Snapshot.PurchaseSelectedPaymentMethodId!.Value,order.Csrf,SessionScope(session),ct).ConfigureAwait(false);
        }
        // Polling uses the backend's current CSRF token, falling back to the session's.
        method=method with{Csrf=backend.CurrentCsrfToken??SessionCsrf(session)};
        // Records the coupon, discount and months so the purchase can be finished with the same
        // values once payment completes.
        Set(Snapshot with{PendingPurchaseContext=session,PendingPurchaseCoupon=CouponId,PendingPurchaseDiscount=discount,PendingPurchaseMonths=preservedPreviousPlanId==null?null:PreferentialRenewalMonths(period)+preferentialPurchaseMonths,PendingPurchaseReferencesBalance=true},false);
        PendingPurchaseIncludesReplacementTime=preservedPreviousPlanId!=null;StartPaymentPolling(order.Verification,method);
    }
    async Task RefreshBlockingOrderAsync(PanelSession session,CancellationToken ct)
    {
        // Same search as the purchase load: first page of five orders, first with status 0.
        var orders=await backend!.FetchOrdersAsync(1,5,null,ct).ConfigureAwait(false);
        blockingOrder=orders.Records.Where(value=>Protocol.OptionalInt64(value,"status")==0).Select(value=>(JsonElement?)value).FirstOrDefault();
        // Shown as the pending order, which the purchase check (.53 CheckPlanPurchaseAsync) refuses on.
        Set(Snapshot with{PendingOrder=blockingOrder is{}order?OrderSummary(order):null},false);
    }
    async Task LoadOrdersAsync(int current,int size,string filter,CancellationToken ct,bool deferSessionRevocation=false)
    {
        // Only "paid" and "canceled" reach the backend. Any other filter loads unfiltered, though
        // the requested filter is still recorded in the page state.
        string? commercialFilter=filter is "paid"or"canceled"?filter:null;
        // Shape errors become Response backend errors so they take the same failure path as
        // request errors.
        void Validate(RecordPage page){try{page.ValidateShape(current,size);}catch(FormatException error){throw new BackendException(BackendErrorKind.Response,error.Message);}}
        // Told whether page, size or filter changed; returns the generation, page to request and
        // detail token used to spot a superseded load.
        LoadingBeginning(Snapshot.OrdersPage!=current||Snapshot.OrdersPageSize!=size||Snapshot.OrdersFilter!=filter,current,size,filter,out var generation,out var apiCurrent,out var detailToken);
        await RetryWorkspaceReadOnceAfterExpiredContextAsync(async()=>
        {
            await EnsureAccountWorkspaceReadyAsync(ct).ConfigureAwait(false);
            if(SelectAvailableBlockedAccount())await ValidateWorkspaceAccessAsync(ct).ConfigureAwait(false);
            RecordPage page;
            // The clamped loader may fetch a different page than requested, which is why the first
            // index is recomputed below.
            try{page=await LoadClampedAsync(apiCurrent,size,async item=>{var result=await backend!.FetchOrdersAsync(item,size,commercialFilter,ct).ConfigureAwait(false);Validate(result);return result;}).ConfigureAwait(false);}
            catch(BackendException error)
            {
                // Session validation is skipped when revocation is deferred; the failure is pushed
                // only when this client does not own the connection.
                if(!deferSessionRevocation)await ValidateSessionAfterUnexpectedResponseAsync(backend!,CurrentAccountScope,error,ct).ConfigureAwait(false);
                if(!ownsConnection)PushOrderLoadFailure();
                return;
            }
            // The first record index of the page loaded, which may have been clamped, e.g. page 3
            // of 20 starts at 41; an empty result keeps the requested page.
            var resultCurrent=page.Current*size-size+1;if(page.Total==0)resultCurrent=current;
            // Results are discarded when a newer load started, the user signed out, or the
            // workspace became blocked.
            if(!LoadingCurrent(generation,detailToken)||CurrentAccountScope==null||workspaceSubscription?.Id!=null&&ManagedWorkspaceBlockReason()!=null)return;
            PushLoading(PageState(resultCurrent,size,page.Total,filter,ifEmpty:WorkspaceStatus.emptyStatus),false);
            // Every record id is queued for activation selection; a record without an id aborts
            // the load as a Response error.
            foreach(var id in page.Records)try{activationsForSelection.Enqueue(Protocol.RequiredInt64(id,"id"));}catch(FormatException error){throw new BackendException(BackendErrorKind.Response,error.Message);}
            // Order ids are taken before the records are pushed, with the editable identity saved
            // and put back around the read.
            var was=EditableIdentity();var before=Snapshot.Orders.Select(T=>T.Id).ToHashSet(StringComparer.Ordinal);SetEditableIdentity(was);
            // The last argument is true when the order starting activation is not among the orders
            // shown before.
            PushLoading(PageState(resultCurrent,size,page.Total,filter,page.Records.Select(OrderSummary),
                Snapshot.ActivationStartingOrderId is{} selected&&!before.Contains(selected.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        },
            ct,reloadConfiguration:false).ConfigureAwait(false);
    }

    async Task LoadCommissionStateAsync(PanelSession session,CancellationToken ct)
    {
        // Nothing loads while invitations are off or no subscription is known.
        if(!Snapshot.InvitationsEnabled)return;if(backend==null||workspaceSubscription?.Id==null)return;
        CommissionTransferLocked=false;decimal? balance=null;
        // One linked source covers the invite, stats and balance requests and is cancelled once
        // they finish.
        using var transferLock=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The invite and stats requests start before the balance read, so they run alongside it.
        var invites=backend.GetInvitesAsync(transferLock.Token);
        var stats=backend.GetInviteStatsAsync(transferLock.Token);
        await WorkspaceReadAsync(true,async()=>
        {
            try{balance=await LoadCommissionBalanceAsync(session,transferLock.Token).ConfigureAwait(false);}
            catch(BackendException error)when(ClassifyPanelFailure(error) is{Kind:PanelFailureKind.Authentication}){await ValidateSessionAfterUnexpectedResponseAsync(backend,CurrentAccountScope,error,transferLock.Token).ConfigureAwait(false);}
            catch(BackendException){transferLock.Cancel();}
            return balance;
        },CaptureAuthentication(backend),transferLock.Token,session).ConfigureAwait(false);
        IReadOnlyList<string>? codes=null;int privateRewardRate,publicRewardRate;
        bool canGenerate;DateTimeOffset? nextGenerationAt;List<JsonElement> records=[];
        try{
        canGenerate=Protocol.OptionalInt64(await invites.ConfigureAwait(false),"can_generate")==1;
        (nextGenerationAt,publicRewardRate,privateRewardRate)=await stats.ConfigureAwait(false);
        // The shown codes are taken before the new code page is fetched, so the guard compares the
        // old list with the new records.
        codes=Snapshot.InvitationCodes.Select(x=>x.Code).ToArray();var page=await backend.FetchInvitationCodesAsync(ct).ConfigureAwait(false);records=page.Records.ToList();
        }finally{await transferLock.CancelAsync().ConfigureAwait(false);}
        // If the guard finds the context was replaced, the load throws instead of publishing.
        var policy=InvitationRefreshGuard.Decide(codes,SessionCsrf(session),records,backend.CurrentCsrfToken);
        if(policy.ContextReplaced)throw new CommissionContextReplacedException();
        // New codes can be generated only when the guard's list is empty and the server allows it;
        // transfer is offered only for a positive balance.
        Set(Snapshot with{CommissionAvailable=true,PrivateRewardRate=privateRewardRate,PublicRewardRate=publicRewardRate,CanGenerateInvitationCode=policy.Codes is{}c?c.Count==0&&canGenerate:canGenerate,NextInviteGenerationAt=nextGenerationAt,CanTransferCommission=balance is>0,AvailableCommissionCents=(long?)balance,
            InvitationCodes=policy.Codes??records.Select(x=>new CommissionCodeItem(Protocol.RequiredString(x,"code"),x)).ToList()},false);
    }
    async Task<long?> LoadCommissionBalanceAsync(PanelSession session,CancellationToken ct)
    {
        var config=await backend!.FetchCommissionTransferConfigurationAsync(ct).ConfigureAwait(false);
        // The balance is null when transfer is not enabled or withdraw_methods is an empty array;
        // a missing withdraw_methods does not block it.
        if(Protocol.OptionalInt64(config,"transfer_enable")!=1||config.TryGetProperty("withdraw_methods",out var methods)&&methods.ValueKind==JsonValueKind.Array&&methods.GetArrayLength()==0){Set(Snapshot with{AvailableCommissionCents=null},false);return null;}
        var balance=await backend.FetchTransferableCommissionAsync(ct).ConfigureAwait(false);
        // Published as the balance the commission window and the commission steps read.
        CheckScope(SessionScope(session));Set(Snapshot with{AvailableCommissionCents=balance},false);return balance;
    }
    async Task<WithdrawalOptions> LoadWithdrawalOptionsAsync(PanelSession session,CancellationToken ct)
    {
        var options=await backend!.GetWithdrawalOptionsAsync(ct).ConfigureAwait(false);
        // Options are published only after the session's account is confirmed current.
        CheckScope(SessionScope(session));Set(Snapshot with{Withdrawal=options},false);return options;
    }
    async Task TransferCommissionAsync(string input,PanelSession session,CancellationToken ct)
    {
        // The amount is parsed first, so bad input fails before any change is attempted.
        var amount=CommissionAmounts.InputCents(input);
        await MutateCommissionAsync(CommissionMutationKind.Transfer,
            async()=>new JsonElement(),
            session,ct).ConfigureAwait(false);
        // The change must finish on the same account; the session's CSRF token is then restored on
        // the backend.
        if(CurrentAccountScope!=SessionScope(session))throw new InvalidOperationException(T.T("The account changed before the balance change completed. Refresh and try again."));backend!.CurrentCsrfToken=SessionCsrf(session);
        NoticeSensitiveDialog("Balance transferred",$"Transferred {Money(amount)} to your account balance after confirmation.",NoticeSeverity.Success);
        await LoadCommissionStateAsync(session,ct).ConfigureAwait(false);
    }
    async Task RequestCommissionWithdrawalAsync(string method,string account,PanelSession session,CancellationToken ct)
    {
        // Control characters are rejected before any request is sent.
        if(account.Any(char.IsControl))throw new InvalidOperationException(T.T("Remove unsupported control characters from the payment account."));
        await MutateCommissionAsync(CommissionMutationKind.Withdrawal,
            async()=>await backend!.SubmitCommissionWithdrawalAsync(method,account,ct).ConfigureAwait(false),
            session,ct).ConfigureAwait(false);
        // The success notice is shown before the commission state reloads.
        NoticeSensitiveDialog("Withdrawal submitted","The commission withdrawal request was submitted. Processing may take some time.",NoticeSeverity.Success);
        await LoadCommissionStateAsync(session,ct).ConfigureAwait(false);
    }
}
