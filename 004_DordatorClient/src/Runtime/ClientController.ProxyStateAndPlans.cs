/*
 * Reads and updates the controller's snapshot for system proxy health, TUN service installation,
 * saved sessions, preferences, geo resource plans, profile field audits and billing plan lists.
 * Each async method takes a cancellation token, and the connection-bound refresh also takes a
 * generation and rechecks it after awaiting so results from an outdated connection are dropped.
 * Shared state such as the snapshot, the proxy failure counter and the ordinary preference is
 * replaced with Set or reassigned. The credential semaphore and the recovery lock guard concurrent
 * access.
 */
using Dordator.Client.UI;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using System.Windows.Threading;
#pragma warning disable CS1591
namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, IAsyncDisposable
{
    /// <summary>
    /// Returns early unless the system proxy setting is on and the generation still matches. An
    /// Active observation clears the failure counter. Other observations raise it, capped at 3,
    /// only while recovery is awake and the network is available or no environment exists;
    /// otherwise the counter resets to 0. Three non-active reads in a stable state give counts 1, 2
    /// and 3, and only the third raises the issue flag, unless an issue is already recorded.
    /// </summary>
    private async Task RefreshSystemProxyStateAsync(long generation,CancellationToken ct)
    {
        if (!Snapshot.Settings.SystemProxyEnabled || !IsCurrentConnection(generation)) return;
        // The proxy read runs on the thread pool using the current effective mixed port.
        var observation = await Task.Run(() => ReadProxyObservation(Snapshot.EffectiveMixedPort), ct);
        // The connection may have changed during the await, so the generation is checked again.
        if (ct.IsCancellationRequested||!IsCurrentConnection(generation)) return;
        if (observation==SystemProxyObservation.Active)
        {
            systemProxyFailures=0;
            Set(WithProxyObservation(Snapshot,observation,false));
            return;
        }
        bool stable;
        // Both recovery fields are read under recoveryGate so they come from one consistent state.
        lock(recoveryGate)stable=!recovery.Sleeping&&(environment==null||recovery.NetworkAvailable);
        systemProxyFailures=stable?Math.Min(3,systemProxyFailures+1):0;
        Set(WithProxyObservation(Snapshot,observation,systemProxyFailures>=3||Snapshot.SystemProxyIssue!=null));
    }
    /// <summary>
    /// Returns true only when the installer reports success; a false result sets a local notice
    /// instead.
    /// </summary>
    private async Task<bool> EnsureTunServiceWithDispatchAsync(AdaptiveConnectionService installer,CancellationToken ct,bool repair=false)
    {
        Exception? failure=null; bool inserted=false;
        try
        {
            if(await installer.EnsureTunServiceAsync(ct,repair))inserted=true;
            else Set(Snapshot with{LocalNoticeKey=baa.dli.BGH()});
        }
        catch(Exception ex){failure=ex;}
        // The TUN service state is refreshed even after a failure, so the snapshot shows the real
        // service state before any exception propagates.
        await RefreshTunServiceAsync(ct);
        // Rethrows the captured exception with its original stack trace.
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
        return inserted;
    }
    private async Task<RememberResult> PersistSessionChoiceAsync(AuthenticationScope scope,PanelSession session,bool remember,CancellationToken ct,ManagedClient? credentialClient=null)
    {
        // Credential changes are serialized; the scope is checked only after the semaphore is
        // acquired, so a scope that went stale while waiting is rejected.
        await credentialMutation.WaitAsync(ct);
        try
        {
            CheckAuthentication(scope,ct);
            // When no credential client is given, the scope's own client is used.
            return await PersistSessionChoiceCoreAsync(scope,session,remember,ct,credentialClient??scope.Client);
        }
        finally{credentialMutation.Release();}
    }
    private async Task ResetOrdinaryPreferenceAsync(CancellationToken ct)
    {
        var previous=ordinaryPreference;
        // The new preference is set before saving and restored if the save throws.
        ordinaryPreference=(false,true);
        try{await SavePreferencesAsync(ct);}
        catch{ordinaryPreference=previous;throw;}
        // The ordinary override ends only when this controller owns no connection and no cleanup
        // is pending.
        if(!ownsConnection&&!cleanupPending)EndOrdinaryOverride();
    }
    private async Task<GeoRuntimePlan> PrepareGeoRuntimePlanAsync(string configuration,GeoResourceChange? proposed,CancellationToken ct)
    {
        GeoResourceSources? sources=null;
        // Managed profiles match only if their account scope equals the current one.
        var profile=profiles.FirstOrDefault(p=>p.Id==Snapshot.ProfileId&&(!p.IsManaged||p.AccountScope==CurrentAccountScope));
        if(profile!=null)
        {
            var prepared=ProfilePreparation.PrepareSource(profile,Snapshot.Settings).Configuration;
            sources=GeoResourceSources.Resolve(prepared,Snapshot.Settings.GeoUrls);
            var target=JsonNode.Parse(configuration)!.AsObject();
            var node=prepared[baa.dli.awc()];
            // The prepared profile's section replaces the one in the configuration, or removes it
            // when the profile lacks it.
            if(node!=null)target[baa.dli.awc()]=node.DeepClone();
            else target.Remove(baa.dli.awc());
            configuration=target.ToJsonString();
        }
        // With no proposed change and no geo store, a default plan is returned without I/O, though
        // cancellation is still honored.
        if(proposed==null&&!HasGeoStore())
        {
            ct.ThrowIfCancellationRequested();
            return GeoRuntimePlan.Default(configuration);
        }
        var stored=await GeoStore.ReadAsync(ct);
        // The revision is the proposal's expected revision, else the snapshot's, else the stored
        // one.
        return await GeoRuntimePlan.CreateAsync(GeoStore,configuration,proposed?.ExpectedRevision??Snapshot.GeoResources?.Revision??stored.Revision,proposed,ct,sources);
    }
    private async Task<string[][]> AuditCandidateFieldsAsync(
        StoredProfile[] candidates,
        UI.ClientSettings settings,
        Action checkScope,
        CancellationToken ct)
    {
        // The linked token also cancels when the controller stops; it stays registered in
        // semanticValidations until the finally block removes it.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,stopping.Token);
        var token=linked.Token;
        semanticValidations.TryAdd(linked,0);
        try
        {
            if(semanticValidationRunner.NeedsCleanup)await semanticValidationRunner.StopAsync(token);
            var configurations=new List<JsonObject>();
            var results=new List<string[]>();
            foreach(var candidate in candidates)
            {
                // Single throws unless exactly one effective input exists.
                configurations.Add(ConfigurationFieldAuditPlan.Create(candidate,settings,null).Inputs.Single(i=>i.IsEffective).Configuration);
                results.Add(await AuditProfileFieldsAsync(candidate,settings,token,null));
                checkScope();
            }
            // All collected configurations are processed together after the per-candidate audits;
            // results keep candidate order.
            await FindAndEnsureManyAsync(configurations,settings,checkScope,token);
            checkScope();
            return results.ToArray();
        }
        finally{semanticValidations.TryRemove(linked,out _);}
    }
    /// <summary>
    /// Lazy iterator, so its exceptions surface during enumeration. Periods without a price are
    /// skipped; a negative price or a non-positive id throws a BackendException.
    /// </summary>
    private IEnumerable<PlanItem> CreatePlanItems(JsonElement plan,PanelAccount account)
    {
        foreach(var (periodCode,priceKey,periodLabel) in BillingPeriods)
        {
            var price=CommerceRules.OptionalInteger(plan,priceKey);
            if(price==null)continue;
            if(price<0)throw new BackendException(BackendErrorKind.Response,L.T(baa.dli.BGh()));
            var id=Protocol.RequiredInt64(plan,baa.dli.Eb());
            if(id<=0)throw new BackendException(BackendErrorKind.Response,L.T(baa.dli.BGI()));
            var currentPlanId=CommerceRules.CurrentPlanId(account);
            // Availability is judged against the backend's confirmed server date, or the UTC clock
            // when none is available.
            var reason=CommerceRules.UnavailableReason(plan,currentPlanId,periodCode,account,backend?.ConfirmedServerDate??DateTimeOffset.UtcNow);
            // The item counts as available only when no unavailable reason exists.
            yield return new PlanItem(id.ToString(CultureInfo.InvariantCulture),Protocol.RequiredString(plan,baa.dli.Og()),Protocol.OptionalString(plan,baa.dli.BGi())??baa.dli.x(),Money((decimal)price.Value),periodLabel,reason==null)
            {
                PeriodCode=periodCode,
                PriceCents=price,
                TransferLimitBytes=CommerceRules.OptionalInteger(plan,baa.dli.Bbh()),
                DeviceLimit=CommerceRules.OptionalInteger(plan,baa.dli.BGJ()),
                CapacityLimit=CommerceRules.OptionalInteger(plan,baa.dli.aaX()),
                ResetTrafficMethod=CommerceRules.OptionalInteger(plan,baa.dli.BGj()),
                IsVisible=CommerceRules.OptionalFlag(plan,baa.dli.EB()),
                AllowsRenewal=CommerceRules.OptionalFlag(plan,baa.dli.aav()),
                IsCurrent=currentPlanId==id,
                Category=periodCode==baa.dli.aau()?baa.dli.az():periodCode==baa.dli.aaV()?baa.dli.aSc():baa.dli.aZ(),
                PurchaseIntent=CommerceRules.Intent(currentPlanId,id,periodCode),
                UnavailableReason=reason
            };
        }
    }
}
