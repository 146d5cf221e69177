namespace Dordator.Client.Runtime;

/// <summary>
/// What the user chose for the rewrite route: on or off, whether it rides the TUN interface or
/// the core's controller, and the user-level options.
/// </summary>
internal sealed record RewriteUserPreference(
    bool Enabled,
    bool TunInterface,
    bool ExternalController,
    bool AllowUdp,
    bool DisableQuic,
    string? ResourceMirror,
    string? CustomGeoSite,
    string? CustomGeoIp,
    string? CustomMmdb);

/// <summary>
/// The user's rewrite preference with the controller port and the rewrite settings saved for the
/// controller and the mixed route; <paramref name="Repaired"/> says the stored preference was
/// mended on load, so its saved routes are not trusted.
/// </summary>
internal sealed record RewriteState(
    RewriteUserPreference Preference,
    int? ControllerPort,
    RewriteSettings? SavedControllerSnapshot,
    RewriteSettings? SavedMixedSnapshot,
    bool Repaired)
{
    /// <summary>
    /// Blank addresses become none; QUIC is already off without UDP; the controller route needs a
    /// controller port.
    /// </summary>
    internal RewriteState Normalized()
    {
        static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        var p = Preference;
        return this with
        {
            Preference = p with
            {
                ExternalController = p.ExternalController && ControllerPort is not null,
                DisableQuic = p.AllowUdp && p.DisableQuic,
                ResourceMirror = Clean(p.ResourceMirror),
                CustomGeoSite = Clean(p.CustomGeoSite),
                CustomGeoIp = Clean(p.CustomGeoIp),
                CustomMmdb = Clean(p.CustomMmdb)
            }
        };
    }

    /// <summary>
    /// The settings to hand to the engine: <paramref name="current"/> with the user's options, on
    /// the ports saved for the route it takes (the current ones when none is saved or the
    /// preference was repaired).
    /// </summary>
    internal RewriteSettings ReconciledWith(RewriteSettings current)
    {
        var p = Preference;
        var saved = Repaired ? null
            : p.ExternalController ? SavedControllerSnapshot
            : p.TunInterface ? null
            : SavedMixedSnapshot;
        return current with
        {
            Enabled = p.Enabled,
            AllowUdp = p.AllowUdp,
            DisableQuic = p.DisableQuic,
            ResourceMirror = p.ResourceMirror,
            CustomGeoSite = p.CustomGeoSite,
            CustomGeoIp = p.CustomGeoIp,
            CustomMmdb = p.CustomMmdb,
            Port = saved?.Port ?? current.Port,
            UpstreamPort = saved?.UpstreamPort ?? current.UpstreamPort,
            ClearCache = false
        };
    }
}
