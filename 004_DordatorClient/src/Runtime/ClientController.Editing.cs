using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using YamlDotNet.RepresentationModel;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Acquiring and immediately releasing the gate only waits for any credential mutation already
    /// in progress to finish; it holds nothing afterwards.
    /// </summary>
    public async Task PrepareCredentialMutationAsync()
    {
        await credentialMutation.WaitAsync();
        credentialMutation.Release();
    }
    /// <summary>
    /// The run task is captured under the lock together with the cancellation, so the awaited task
    /// is the one that was cancelled and not a later run.
    /// </summary>
    public async Task InterruptManagedRefreshForAuthenticationChangeAsync()
    {
        Task run;
        lock (managedRefreshSync)
        {
            managedRefreshCancellation?.Cancel();
            run = managedRefreshRun;
        }
        CancelUpdateForAuthenticationChange();
        await run;
    }
    public async Task WaitForMrsPreparationsAsync()
    {
        Task[] readers;
        // The pending tasks are copied under the lock so that preparations added later do not
        // change the set being awaited.
        lock (mrsPreparationLock) readers = mrsPreparations.Values.Select(v => v.Task).ToArray();
        await Task.WhenAll(readers);
    }
    public async Task EditProfileAsync(ClientRequest request, CancellationToken ct)
    {
        CheckProfileRequestIdentity(request);
        var source = profiles.FirstOrDefault(_ => _.Id == request.Id)
            ?? throw new InvalidOperationException("配置不存在或已显示其他结果");
        // Account, intent and settings are captured before any await, so later changes can be
        // detected.
        var sourceRevision = ConfigurationEditing.Revision(source);
        var observedAccount = Snapshot.AutomationAccountIdentity;
        var observedIntent = Volatile.Read(ref authenticationIntent);
        var observedSettings = Snapshot.Settings;
        var sourceActive = source.Id == Snapshot.ProfileId;
        // The active profile cannot be edited while it owns the connection, is cleaning up, or is
        // connecting or disconnecting.
        if (sourceActive && (ownsConnection || cleanupPending ||
            Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting))
            throw new InvalidOperationException("当前配置正在切换或释放资源，无法编辑");
        // A draft edit must match the revision, account and settings it was opened with; a plain
        // text edit is checked only when it supplies a revision.
        if ((request.ProfileEdit is not null &&
                (request.ExpectedProfileRevision != sourceRevision ||
                    request.ExpectedAccountIdentity != observedAccount ||
                    request.Settings != observedSettings)) ||
            (request.ExpectedProfileRevision is not null &&
                request.ExpectedProfileRevision != sourceRevision))
            throw new InvalidOperationException("配置、账号、设置或草稿已经变化，请重新打开当前编辑页");
        var draft = request.ProfileEdit ?? new ProfileEditDraft(
            source.Name, request.Text ?? string.Empty, source.ProfileTransform,
            source.SubscriptionDownload);
        if (string.IsNullOrWhiteSpace(draft.Name)) throw new InvalidDataException("请先填写配置名称");
        var edited = source with
        {
            Name = draft.Name,
            Content = draft.Content,
            ProfileTransform = draft.Transform,
            SubscriptionDownload = source.SourceUrl is null
                ? source.SubscriptionDownload
                : draft.Download,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        var preparation = ProfilePreparation.ValidateForSave(edited, observedSettings);
        CheckProfileIdentity(observedAccount, observedIntent, ct);
        var pendingWarnings = await CommitProfileEditAsync(source, edited, ct);
        var warnings = preparation.Warnings.Concat(pendingWarnings).Distinct(StringComparer.Ordinal).ToArray();
        // The result is published only if the account and authentication intent are unchanged and
        // the controller is not disposing; otherwise the save stands but no notice is shown.
        if (observedAccount == Snapshot.AutomationAccountIdentity &&
            observedIntent == Volatile.Read(ref authenticationIntent) && !disposing)
            Set(Snapshot with
            {
                LastProfileEdit = new ProfileEditResult(
                    source.Id, sourceRevision, ConfigurationEditing.Revision(edited),
                    observedAccount, warnings, preparation.SubscriptionOverrideApplied),
                Notice = warnings.Length == 0 ? L.T("配置已保存") : L.T("配置已保存，请查看预处理提示")
            });
    }
}
