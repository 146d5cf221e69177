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

// Members of the account/purchase workspace (ClientController.AccountWorkspaceRequests.cs) on the project's own types.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Loads one page of records; if the server rejects the requested page with a 4xx and it was
    /// not page 1, reloads page 1 to learn the total and retries with the page number clamped into
    /// range.
    /// </summary>
    static async Task<RecordPage> LoadClampedAsync(int current,int pageSize,Func<int,Task<RecordPage>> load)
    {
        try{return await load(current).ConfigureAwait(false);}
        catch(BackendException error)when(error.Status is>=400 and<500 && current!=1){}
        var first=await load(1).ConfigureAwait(false);
        // Last page is (Total-1)/pageSize+1, e.g. Total 41 with pageSize 20 gives 3, so a request
        // for page 7 becomes page 3; an empty result (Total 0) returns page 1 as is without a
        // second call.
        return first.Total==0?first:await load(Math.Min(current,Math.Max(1,(int)((first.Total-1)/pageSize+1)))).ConfigureAwait(false);
    }
/// <summary>
/// Formats a required Unix-seconds field in local time; a value outside the DateTimeOffset range is
/// reported as an invalid server response instead of an argument error.
/// </summary>
static string RecordTime(JsonElement @record,string key,bool time){try{return DateTimeOffset.FromUnixTimeSeconds(Protocol.RequiredInt64(@record,key)).ToLocalTime().ToString(time?"HH:mm:ss":"yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);}catch(ArgumentOutOfRangeException){throw new BackendException(BackendErrorKind.Response,T.T("Server response is not valid."));}}
    /// <summary>
    /// Amounts arrive in cents and are shown with two decimals, e.g. 12345 becomes the symbol plus
    /// "123.45"; the symbol comes from operator configuration and falls back to "¥".
    /// </summary>
    string Money(decimal cents)=>((operatorConfiguration is{} o?Protocol.OptionalString(o,"currency_symbol"):null)??"¥")+(cents/100).ToString("N2",System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing or JSON-null field adds no detail row, so absent amounts are not shown as zero.
    /// </summary>
    void AddMoneyDetail(List<DetailItem>list,JsonElement fields,string name,string title){if(fields.TryGetProperty(name,out var value)&&value.ValueKind!=JsonValueKind.Null)list.Add(new(title,Money(Protocol.Cents(value))));}
    static string Required(string value,string field)=>string.IsNullOrWhiteSpace(value)?throw new InvalidOperationException(T.F("Enter {0}.",T.T(field))):value;
    /// <summary>
    /// Only strictly positive integers are accepted; zero, negatives and non-numeric text all raise
    /// the same error.
    /// </summary>
    static long Number(string value)=>long.TryParse(value,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var number)&&number>0
        ?number
        :throw new InvalidOperationException(T.T("Could not confirm this value."));
    static bool SupportAvailable(JsonElement config)=>SupportDestination.TryCreate(config,"support_url")!=null;
    static string InvitationUrl(string? address,string? code)
    {
        // Returns an empty string unless there is a code and an absolute http or https address
        // with a host and no user-info part; control characters also reject the address.
        if(string.IsNullOrWhiteSpace(code)||address==null||address.Any(char.IsControl)||!Uri.TryCreate(address,UriKind.Absolute,out var uri)
            ||uri.Scheme is not("https"or"http")||string.IsNullOrEmpty(uri.Host)||!string.IsNullOrEmpty(uri.UserInfo))return"";
        var builder=new UriBuilder(uri);
        // Any existing invite_code parameter is dropped (compared after unescaping its name) so
        // the result carries exactly one, and other query parameters keep their order.
        var values=uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)
            .Where(x=>Uri.UnescapeDataString(x.Split('=')[0])!="invite_code").ToList();
        values.Add("invite_code="+Uri.EscapeDataString(code));
        builder.Query=string.Join('&',values);
        return builder.Uri.AbsoluteUri;
    }
    /// <summary>
    /// Starts or joins a manual node refresh; callers with the same authentication intent share the
    /// running task instead of starting a second one.
    /// </summary>
    Task RefreshAccountNodesOnceAsync(ClientRequest request,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        CheckProfileRequestIdentity(request);
        if(!Snapshot.IsAuthenticated||Snapshot.IsGuest)throw new InvalidOperationException(T.T("Sign in first."));
        Task work;
        lock(loginNodeSyncLock)
        {
            var intent=Volatile.Read(ref authenticationIntent);
            // Joining waits with this caller's token, so cancelling one caller does not cancel the
            // shared work.
            if(!manualAccountNodeWork.IsCompleted&&manualAccountIntent==intent)return manualAccountNodeWork.WaitAsync(ct);
            manualAccountIntent=intent;
            var login=loginNodeCancellation;
            // The manual refresh queues behind a live login sync so both do not write the node
            // list at the same time; a cancelled or absent login sync is not waited for.
            var previous=login is{IsCancellationRequested:false}?loginNodeWork:Task.CompletedTask;
            // The committed-download count is read under the lock so the refresh sees the value at
            // the moment it was scheduled.
            manualAccountNodeWork=Run(previous,intent,Interlocked.Read(ref loginDownloadsCommitted),ct);
            // The drain task accumulates every manual refresh that may still be running, so
            // shutdown can wait for all of them.
            manualAccountDrain=manualAccountDrain.IsCompleted
                ?manualAccountNodeWork
                :Task.WhenAll(manualAccountDrain,manualAccountNodeWork);
            work=manualAccountNodeWork;
        }
        return work;
        async Task Run(Task previous,long intent,long committed,CancellationToken ct)
        {
            await previous.ConfigureAwait(false);
            await RefreshManagedAccountNodesAsync(ct).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Starts a background node sync after sign-in; after a failed sync it runs again only when
    /// retry is set.
    /// </summary>
    void ScheduleLoginNodes(PanelAccount account,bool retry=false)
    {
        if(backend==null||!Snapshot.IsAuthenticated||Snapshot.IsGuest||Snapshot.AccountNodeSyncFailed&&!retry)return;
        lock(loginNodeSyncLock)
        {
            // At most one live login sync exists at a time; a second request while one is running
            // is ignored.
            if(loginNodeCancellation is{IsCancellationRequested:false})return;
            // Linked to the stopping token so shutdown cancels the sync.
            var cancellation=CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
            loginNodeCancellation=cancellation;
            // The failure flags are cleared only when a new attempt actually starts.
            if(Snapshot.AccountNodeSyncFailed)
                Set(Snapshot with{AccountNodeSyncFailed=false,AccountNodeSyncIssue=null,AccountNodeSyncDetail=null},false);
            var work=SyncLoginNodesAsync(backend,Volatile.Read(ref authenticationIntent),cancellation,account);
            // Earlier login work is kept in the combined task so DrainLoginNodes still waits for
            // it.
            loginNodeWork=loginNodeWork.IsCompleted?work:Task.WhenAll(loginNodeWork,work);
        }
    }
    void CancelLoginNodes(){lock(loginNodeSyncLock)loginNodeCancellation?.Cancel();}
    /// <summary>
    /// Returns a task covering both login syncs and manual refreshes.
    /// </summary>
    Task DrainLoginNodes(){lock(loginNodeSyncLock)return manualAccountDrain.IsCompleted?loginNodeWork:Task.WhenAll(loginNodeWork,manualAccountDrain);}
    static string? AccountWorkspaceBlockReason(PanelAccount account,PanelSubscription subscription,DateTimeOffset now)
    {
        if(account.Banned)return"This account is disabled.";
        // Summed as double so two large byte counts cannot overflow; negative counters count as
        // zero.
        var usage=(double)Math.Max(0,subscription.Uploaded)+Math.Max(0,subscription.Downloaded);
        // A limit of zero or less means no transfer is available.
        var hasTransfer=subscription.TransferLimit>0&&usage<subscription.TransferLimit;
        // The subscription expiry takes precedence over the account's; the message differs when
        // traffic is still left.
        if((subscription.ExpiresAt??account.ExpiresAt)is{}expiry&&expiry<now)
            return hasTransfer?"This special plan has expired. Purchase a plan to continue using the service.":"Your plan has expired. Purchase a plan to continue using the service.";
        return hasTransfer?null:"No usable traffic remains. Purchase a plan to continue using the service.";
    }
    void RequireManagedWorkspaceAccess(StoredProfile profile)
    {
        // Unmanaged profiles skip the account checks entirely.
        if(!profile.IsManaged)return;
        var blocked=ManagedWorkspaceBlockReason();
        if(blocked!=null)throw new InvalidOperationException(blocked);
        // The block reason is checked first, so a blocked account reports why before "still
        // loading".
        if(!Snapshot.IsAccountReady)throw new InvalidOperationException("Account status is still loading.");
    }
    string? ManagedWorkspaceBlockReason()
    {
        // Without loaded account and subscription data nothing is blocked here; readiness is
        // enforced separately.
        if(purchaseAccount is not{} account||managedAccessSubscription is not{} subscription)return null;
        var clock=managedAccess;
        // Prefers the managed-access clock, then the server-confirmed date, and only then local
        // UTC time, so changing the local clock does not bypass expiry.
        var now=clock?.Now(accessClock(),backend?.ConfirmedServerDate)??backend?.ConfirmedServerDate??DateTimeOffset.UtcNow;
        return AccountWorkspaceBlockReason(account,subscription,now);
    }

    Task RefreshOrdersAsync(CancellationToken ct,bool deferSessionRevocation=false)=>LoadOrdersAsync(Snapshot.OrdersFilter,Snapshot.OrdersPageSize,Snapshot.OrdersPage,ct,deferSessionRevocation);
    /// <summary>
    /// Only status 0 is marked payable; unknown status codes fall back to a generic label.
    /// </summary>
    OrderItem OrderSummary(JsonElement x)=>new(Protocol.RequiredString(x,"trade_no"),Protocol.OptionalString(x,"plan_name")??"",PayableAmount(x)is{}amount?Money(amount):"Unavailable",Protocol.RequiredInt64(x,"status")switch{0=>"未支付",1=>"已开通，等待处理",2=>"已取消",3=>"已完成",4=>"已折抵",5=>"充值订单",_=>"未知"},Protocol.RequiredInt64(x,"status")==0);

    void RequireCommissionAccount()
    {
        if(!Snapshot.IsAuthenticated||Snapshot.IsGuest||CurrentAccountScope==null)throw new InvalidOperationException(T.T("Sign in with an account first."));
    }
    StoredProfile EditingProfile(ClientRequest request,bool nodes,bool writing)
    {
        var profile=CurrentProfile;
        // The request must target the current profile and, when given, the same automation account
        // identity.
        if(request.Id!=profile.Id||request.ExpectedAccountIdentity is{} identity&&identity!=Snapshot.AutomationAccountIdentity)
            throw new InvalidOperationException(T.T("The selected profile changed. Refresh and try again."));
        if(nodes&&profile.IsManaged)throw new InvalidOperationException(T.T("Nodes of a managed profile cannot be edited."));
        if(writing)
        {
            if(nodes&&ProfileNodeSource.Replacement(profile,Snapshot.Settings) is{} replacement)
                throw new InvalidOperationException(T.F("These nodes come from {0} and cannot be edited here.",T.T(replacement)));
            // Writes are refused while connected or during cleanup.
            if(ownsConnection||cleanupPending)throw new InvalidOperationException(T.T("Disconnect before changing this profile."));
            // The revision check rejects edits based on an older copy of the profile.
            if(request.ExpectedProfileRevision!=ConfigurationEditing.Revision(profile))throw new InvalidOperationException(T.T("The profile was changed elsewhere. Reload it and try again."));
        }
        return profile;
    }
    JsonObject ChainEditorSource(StoredProfile profile)
    {
        var source=ProfilePreparation.PrepareSource(profile,Snapshot.Settings).Configuration;
        // While this profile is running, https nodes that are not chain entries take their running
        // values, so the editor shows what is active.
        if(ownsConnection&&profile.Id==Snapshot.ProfileId&&activeConfiguration is{} active
            &&JsonNode.Parse(active)?["nodes"] is JsonObject running&&source["nodes"] is JsonObject editing)
            foreach(var pair in running)
                if(editing[pair.Key]?["type"]?.ToString()=="https"&&!profile.Chains.Any(chain=>chain.Entry==new ChainExitChoice(pair.Key)))
                    editing[pair.Key]=pair.Value?.DeepClone();
        return source;
    }
    IReadOnlyList<NodeInventoryTarget> ChainEditorInventory(StoredProfile profile,JsonObject source)
    {
        var metadata=nodeInventoryCache.GetValueOrDefault(InventoryCacheKey(profile,Snapshot.AutomationAccountIdentity));
        // Cached inventory is used only when its provider revision matches the current source;
        // otherwise the snapshot targets are used.
        return metadata==null||metadata.ProviderRevision!=OfflineNodeInventory.ProviderRevision(profile,source)?Snapshot.NodeInventoryTargets:metadata.Targets;
    }
    void LoadConfigurationEditor(StoredProfile profile,bool nodes)
    {
        var imported=ProfilePreparation.ParseImport(profile.Content);
        var source=ChainEditorSource(profile);
        var inventory=ChainEditorInventory(profile,source);
        var chains=ConfigurationEditing.ApplyChains(source,profile.Chains,false,inventory);
        Set(Snapshot with
        {
            EditingProfileId=profile.Id,
            ConfigurationRevision=ConfigurationEditing.Revision(profile),
            EditableNodes=nodes&&!profile.IsManaged?ConfigurationEditing.EditableNodes(imported):Array.Empty<EditableNodeItem>(),
            ProfileChains=chains.Rules,
            ChainEntryNames=ConfigurationEditing.Objects(source["outbounds"]).Select(n=>ConfigurationEditing.Text(n,"tag")).ToArray(),
            ChainExitChoices=ChainNodeReferences.Choices(source,inventory)
        },false);
    }
}
