/*
 * Routes proxy-recovery preparation, cancellation of latency and folder sync, geo rule-source
 * saving and updating, and rule and editor requests through the shared controller. Each request
 * runs under a token linked to lifetime, so disposing the view model cancels it. Most paths end
 * with RefreshBindings so bound properties follow the new State. While geo source work runs, its
 * cancellation source, request scope and saved settings sit in fields, and they are cleared only
 * if no newer call has replaced them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Runs the request and returns the proxy recovery info the controller left in State. It
    /// returns a Blocked result when recovery can't be opened, when State has no info, or when the
    /// call fails. Cancellation is rethrown.
    /// </summary>
    public async Task<ProxyRecoveryInfo> PrepareProxyRecoveryAsync(
        ClientRequest request,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token,
            ct);
        var token = cts.Token;
        token.ThrowIfCancellationRequested();
        // This check comes before IsBusy is set, so a blocked call leaves the busy state
        // untouched.
        if (!CanOpenProxyRecovery) return new ProxyRecoveryInfo(
            ProxyRecoveryKind.Blocked,
            L.T("请先返回首页确认当前状态"),
            null,
            null);
        IsBusy = true;
        try
        {
            await controller.ExecuteAsync(request, token)
                .ConfigureAwait(true);
            // A cancellation that arrives after the controller finishes still throws instead of
            // returning State.
            token.ThrowIfCancellationRequested();
            return State.ProxyRecovery ?? new ProxyRecoveryInfo(
                ProxyRecoveryKind.Blocked,
                L.T("无法读取本机代理状态"),
                null,
                null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller unchanged, while every other exception becomes a
            // Blocked result.
            throw;
        }
        catch (Exception)
        {
            return new ProxyRecoveryInfo(
                ProxyRecoveryKind.Blocked,
                L.T("代理恢复准备失败"),
                null,
                null);
        }
        finally
        {
            // After disposal, busy state and bindings are left alone.
            if (!disposed)
            {
                IsBusy = false;
                RefreshBindings();
            }
        }
    }

    /// <summary>
    /// account and profile are the identity captured when cancelling began. An error is shown only
    /// if State still matches both, so a late failure can't overwrite Error for a different account
    /// or profile.
    /// </summary>
    private async Task<bool> CancelLatencyCoreAsync(string account, string profile)
    {
        // Yielding returns an incomplete task to the caller before the controller call starts.
        await Task.Yield();
        try
        {
            await controller.ExecuteAsync(
                new ClientRequest(ClientAction.CancelLatency),
                lifetime.Token).ConfigureAwait(true);
            // Reports false if the lifetime was cancelled during the call, even though the call
            // completed.
            return !lifetime.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (!disposed
                && State.AutomationAccountIdentity == account
                && State.ProfileId == profile)
            {
                Error = ex.Message;
            }
            return false;
        }
        finally
        {
            // Reset on every path, including cancellation, so the flag never stays set after the
            // call ends.
            latencyCancelling = false;
            RefreshBindings();
        }
    }

    public async Task<bool> CancelFolderSyncAsync()
    {
        // Once disposed or shutting down, it returns false without contacting the controller.
        if (disposed || lifetime.IsCancellationRequested)
        {
            return false;
        }
        try
        {
            await controller.ExecuteAsync(
                new ClientRequest(ClientAction.CancelFolderSync),
                lifetime.Token).ConfigureAwait(true);
            return !lifetime.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            if (!disposed && !lifetime.IsCancellationRequested)
            {
                Error = L.T("在线文件夹同步取消失败");
            }
            return false;
        }
        finally
        {
            RefreshBindings();
        }
    }

    /// <summary>
    /// download true loads and updates the rule resources, and download false saves the URLs, the
    /// auto-update choice and the interval. Each path first checks its own Can* property.
    /// </summary>
    public async Task SaveGeoSourcesAsync(bool download)
    {
        if (disposed || (download ? !CanUpdateGeoSources : !CanSaveGeoSources))
        {
            return;
        }
        // State as of the start. It feeds the automation context capture and the later
        // GeoSourceScopeCurrent check.
        var scope = State;
        var urls = GeoUrlsDraft;
        int? interval = null;
        if (!download)
        {
            var intervalText = GeoUpdateIntervalDraft.Trim();
            if (intervalText.Length > 0)
            {
                // NumberStyles.None accepts digits only. "30" parses, but "+30", "-5" and "1,000"
                // fail, as does overflow. "0" parses and is then rejected by the <= 0 test. Blank
                // text leaves interval null.
                if (!int.TryParse(
                        intervalText,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var parsed) || parsed <= 0)
                {
                    Error = L.T("规则源检查间隔必须是正整数分钟。");
                    return;
                }
                interval = parsed;
            }
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token);
        // Until the finally block, these fields expose the in-flight operation to other members.
        geoSourceCancellation = cancellation;
        geoRequestScope = scope;
        ClientSettings? settings;
        if (!download)
        {
            settings = scope.Settings with
            {
                GeoUrls = urls,
                GeoAutoUpdate = GeoAutoUpdateChoice != 0
                    ? GeoAutoUpdateChoice == 1
                    : null
            };
            settings = settings with { GeoUpdateInterval = interval };
        }
        else
        {
            settings = null;
        }
        geoSavedSettings = settings;
        RefreshBindings();
        try
        {
            if (!download)
            {
                if (await RunAsync(
                        new ClientRequest(ClientAction.ApplySettings)
                        {
                            Settings = geoSavedSettings,
                            ExpectedAutomationContext =
                                AutomationContext.CaptureLocalSettings(scope)
                        },
                        cancellation.Token).ConfigureAwait(true))
                {
                    // Drafts are cleared only when RunAsync reports success, so a failed save
                    // keeps the user's edits.
                    geoUrlsDraft = null;
                    geoAutoDraft = null;
                    geoIntervalDraft = null;
                    geoDraftScope = null;
                }
                return;
            }
            // If resources were never loaded, they are loaded first, and a failed load stops
            // before any update.
            if (State.GeoResources is null
                && !await RunAsync(LoadGeoDescriptor(ClientAction.LoadGeoResources), cancellation.Token)
                    .ConfigureAwait(true))
            {
                return;
            }
            // The update runs only when not cancelled, when the scope still matches the one
            // captured at the start, and when the loaded metadata isn't marked invalid.
            if (!cancellation.IsCancellationRequested
                && GeoSourceScopeCurrent(scope, null)
                && State.GeoResources is { MetadataInvalid: false })
            {
                await RunAsync(
                    LoadGeoDescriptor(ClientAction.UpdateGeoResources),
                    cancellation.Token).ConfigureAwait(true);
            }
        }
        finally
        {
            // A later call may have stored its own source here. Comparing references keeps this
            // call from clearing that newer call's fields.
            if (ReferenceEquals(geoSourceCancellation, cancellation))
            {
                geoSourceCancellation = null;
                geoRequestScope = null;
                geoSavedSettings = null;
            }
            RefreshBindings();
        }
    }

    /// <summary>
    /// Any action outside the list throws ArgumentException before the controller is called.
    /// Controller exceptions, including cancellation, propagate to the caller.
    /// </summary>
    public async Task RequestRuleFileEditAsync(
        ClientRequest request,
        CancellationToken ownerToken)
    {
        if (request.Action is not (ClientAction.OpenRuleFileEditor
            or ClientAction.LoadRuleFileEdit
            or ClientAction.SaveRuleFileEdit
            or ClientAction.PreviewRuleFileEdit
            or ClientAction.UpdateGeoResources))
        {
            throw new ArgumentException(
                "规则编辑请求无效",
                nameof(request));
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token,
            ownerToken);
        var token = cancellation.Token;
        // Throws at once if the owner or the lifetime is already cancelled.
        token.ThrowIfCancellationRequested();
        try
        {
            await controller.ExecuteAsync(request, token).ConfigureAwait(true);
        }
        finally
        {
            RefreshBindings();
        }
    }

    /// <summary>
    /// Accepts only direct-host load, save and preview actions, and otherwise behaves like
    /// RequestRuleFileEditAsync.
    /// </summary>
    public async Task RequestRuleOperationAsync(
        ClientRequest request,
        CancellationToken ownerToken)
    {
        var action = request.Action;
        if (action is not (ClientAction.LoadDirectHostOperation
            or ClientAction.SaveDirectHostOperation
            or ClientAction.PreviewDirectHostOperation))
        {
            throw new ArgumentException(
                "规则操作请求无效",
                nameof(request));
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token,
            ownerToken);
        var token = cancellation.Token;
        token.ThrowIfCancellationRequested();
        try
        {
            await controller.ExecuteAsync(request, token).ConfigureAwait(true);
        }
        finally
        {
            RefreshBindings();
        }
    }

    public async Task RequestEditorOperationAsync(ClientRequest request)
    {
        if (request.Action is not (ClientAction.OpenEditorDocument
            or ClientAction.SaveEditorDocument))
        {
            throw new ArgumentException(
                "请求无效",
                nameof(request));
        }
        // The action is validated before the disposal check, so an invalid request throws
        // ArgumentException even after disposal.
        ObjectDisposedException.ThrowIf(disposed, this);
        lifetime.Token.ThrowIfCancellationRequested();
        try
        {
            // Only the lifetime token is passed, so the caller can't cancel this request.
            await controller.ExecuteAsync(request, lifetime.Token).ConfigureAwait(true);
        }
        finally
        {
            // Bindings are skipped once the view model is disposed or shutting down.
            if (!disposed && !lifetime.IsCancellationRequested)
            {
                RefreshBindings();
            }
        }
    }
}
