using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

// The service settings, proxy sources and node list that the window's settings handlers use.
public sealed partial class MainViewModel
{
    private ServiceSettings? service;
    private ActiveProxySource? activeProxySource;

    /// <summary>The settings window's draft of the service settings.</summary>
    public ServiceSettings Service => service ??= new ServiceSettings(this);

    /// <summary>
    /// Stops the connection before a setting that needs it stopped; true when nothing runs any
    /// more and the account that asked is still the current one.
    /// </summary>
    internal async Task<bool> TryDisconnectForSettings(Func<bool> sameAccount)
    {
        if (CanStopConnection && !await RunAsync(new ClientRequest(ClientAction.Disconnect))) return false;
        return sameAccount();
    }

    /// <summary>
    /// Sends the service settings to the controller. Once the window has closed and this model is
    /// disposed, as on the restart after the settings dialog, the change goes to the controller
    /// directly.
    /// </summary>
    internal async Task<bool> ApplyServiceSettingsAsync(ClientSettings settings)
    {
        var request = new ClientRequest(ClientAction.ApplySettings)
        {
            Settings = settings,
            ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(State),
        };
        if (!disposed) return await RunAsync(request);
        await controller.ExecuteAsync(request);
        return true;
    }

    internal NodeSourceSelection NodeSource => NodeSourceSelection.From(State);

    internal NodeSourceProvider NodeProvider => new(State);

    internal ProfileCards Cards => new(this);

    /// <summary>The active profile as a proxy source; the same object while that profile is unchanged.</summary>
    internal ActiveProxySource ActiveProxySource
    {
        get
        {
            var profile = State.Profiles.FirstOrDefault(item => item.Id == State.ProfileId);
            if (activeProxySource is null || activeProxySource.Profile != profile) activeProxySource = new ActiveProxySource(profile);
            return activeProxySource;
        }
    }

    internal Credential? TryCreateProxySourceCredential(ActiveProxySource source) =>
        source.Profile is { } profile && !string.IsNullOrWhiteSpace(profile.Source) ? new Credential(profile.Id, profile.Source) : null;

    /// <summary>The configured chains, each as entry and exit, taken as handles.</summary>
    internal ChainUrlSnapshot TryCreateConfiguredChainUrls() =>
        new(State.ProfileChains.Select(chain => new Credential(chain.EntryName, chain.EntryName + " -> " + chain.ExitName)).ToArray());

    internal string[] ResolveConfiguredChainUrls(Credential[] urls) => urls.Select(url => url.Value).ToArray();

    /// <summary>
    /// Reads the node source again after a node was checked; the fields stay as they are when the
    /// node inventory changed since the dialog took them, and the tabs are drawn again.
    /// </summary>
    internal void FillNodeList(ref IReadOnlyList<string> names, ref List<int> checkedIndexes, ref int sourceIndex,
        ref bool loaded, ref int sourceCount, ref int maxShown, Action refresh, ref ActiveProxySource source, string selectionToken)
    {
        if (selectionToken == State.NodeInventoryRevision)
        {
            var fresh = NodeSource;
            int shown = fresh.MaxShown;
            names = fresh.RealNames;
            checkedIndexes.RemoveAll(index => index >= shown);
            sourceIndex = fresh.SourceIndex;
            loaded = fresh.RealLoaded;
            sourceCount = fresh.SourceCount;
            maxShown = fresh.MaxShown;
            source = ActiveProxySource;
        }
        else
        {
            loaded = false;
        }
        refresh();
    }

    /// <summary>
    /// Applies the settings dialog's draft once the profile's address is still the one the dialog
    /// compared; keepPanelClosed closes the node modes panel.
    /// </summary>
    internal async Task<bool> FinishAccountUpdateFromSettings(string url, bool keepPanelClosed)
    {
        if (keepPanelClosed) Service.ShowPanel = false;
        if (ActiveProxySource.SecureUrlValue(value => value) != url) return false;
        return await Service.ApplyAsync();
    }

    /// <summary>Drops the settings dialog's draft, so the applied settings stand again.</summary>
    internal bool RestoreAccountState()
    {
        Service.Reset();
        return true;
    }
}
