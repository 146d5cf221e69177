using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

/// <summary>
/// The settings window's draft of the service fields of the client settings: the proxy mode, TUN,
/// LAN access and the two ports. Each field reads the applied value until it is assigned; the
/// TryAssign members refuse values the service cannot take. WindowsMainProcess applies the draft.
/// </summary>
public sealed class ServiceSettings
{
    private static readonly string[] Modes = [ProxyMode.Rule, ProxyMode.Global, ProxyMode.Direct];
    private readonly MainViewModel model;
    private string? mode;
    private bool? tun;
    private bool? lan;
    private ushort? port;
    private ushort? controllerPort;
    private string? username;
    private Credential? passwordHandle;

    internal ServiceSettings(MainViewModel model) => this.model = model;

    private ClientSettings Applied => model.State.Settings;

    public string Mode { get => mode ?? AppliedMode; set => mode = value; }
    public string AppliedMode => Applied.Mode;
    public bool Tun { get => tun ?? Applied.TunEnabled; set => tun = value; }
    public bool Lan { get => lan ?? Applied.AllowLan; set => lan = value; }
    public ushort Port { get => port ?? AppliedPort; set => port = value; }
    public ushort AppliedPort => (ushort)Applied.MixedPort;
    public ushort ControllerPort { get => controllerPort ?? AppliedControllerPort; set => controllerPort = value; }
    public ushort AppliedControllerPort => (ushort)(Applied.ControllerPort ?? 0);

    /// <summary>The account name the settings dialog shows; the signed-in email until it is changed.</summary>
    public string Username { get => username ?? model.State.Email; set => username = value; }
    public Credential PasswordHandle => passwordHandle ??= new Credential(Username, string.Empty);
    /// <summary>Whether the dialog shows the node modes panel.</summary>
    public bool ShowPanel { get; set; }

    public bool TryAssignUsername(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        username = value.Trim();
        return true;
    }

    /// <summary>A handle for a node source: its token and address; none without an address.</summary>
    public Credential? TryCreateCredential(string token, string url) =>
        string.IsNullOrWhiteSpace(url) ? null : new Credential(token, url);

    /// <summary>A handle with the secret of another handle under the given name.</summary>
    public Credential? TryCreateCredential(string value, Credential handle) =>
        string.IsNullOrWhiteSpace(handle.Value) ? null : new Credential(value, handle.Value);

    /// <summary>The connection phase of the service the settings go to.</summary>
    public ConnectionPhase Status => model.State.Phase;

    /// <summary>The update offer's choices to skip an update or not to be told of it again.</summary>
    public bool SkipUpdate { get; set; }
    public bool SilenceUpdate { get; set; }

    /// <summary>Takes a stored mode name, or the label a mode is shown under.</summary>
    public bool TryAssignMode(string? value)
    {
        string? name = Modes.FirstOrDefault(item => item == value || L.T(item) == value);
        if (name is null) return false;
        mode = name;
        return true;
    }

    public bool TryAssignTun(bool value)
    {
        tun = value;
        return true;
    }

    public bool TryAssignLan(bool value)
    {
        lan = value;
        return true;
    }

    /// <summary>Both ports must be set and differ; a controller port of 0 means none.</summary>
    public bool TryAssignPorts(ushort value, ushort controller)
    {
        if (value == 0 || value == controller) return false;
        port = value;
        controllerPort = controller;
        return true;
    }

    /// <summary>The applied settings with the draft's fields.</summary>
    internal ClientSettings ToSettings() => Applied with
    {
        Mode = Mode,
        TunEnabled = Tun,
        AllowLan = Lan,
        MixedPort = Port,
        AutomaticMixedPort = port is null && Applied.AutomaticMixedPort,
        ControllerPort = ControllerPort == 0 ? null : ControllerPort,
    };

    /// <summary>
    /// Sends the draft to the controller as one settings change; once it is applied the fields read
    /// the applied values again.
    /// </summary>
    internal async Task<bool> ApplyAsync()
    {
        bool applied = await model.ApplyServiceSettingsAsync(ToSettings());
        if (applied) Reset();
        return applied;
    }

    /// <summary>Drops the draft, so every field reads the applied value again.</summary>
    internal void Reset()
    {
        mode = null;
        tun = lan = null;
        port = controllerPort = null;
        username = null;
        passwordHandle?.Dispose();
        passwordHandle = null;
    }
}
