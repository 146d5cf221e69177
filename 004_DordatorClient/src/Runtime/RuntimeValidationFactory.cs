namespace Dordator.Client.Runtime;

/// <summary>
/// Fingerprints of what a save validation's result rests on besides the configuration: the
/// profile revision and its provider input, the profile's identity and the installed inputs
/// (RuntimeValidationInputs).
/// </summary>
internal sealed record RuntimeValidationEffects(
    string ProfileRevision,
    string ProviderInputFingerprint,
    string Identity,
    string LauncherExecutableFingerprint,
    string MaintainedToolsFingerprint,
    string UpdaterFingerprint,
    string HostPackageFingerprint);

/// <summary>
/// A configuration already prepared for <paramref name="Profile"/> (and its imported group
/// definitions) with the warnings its field audit gave; a validation takes it instead of
/// preparing the profile again.
/// </summary>
internal sealed record RuntimeValidationRenderState(
    StoredProfile Profile,
    string Configuration,
    string? ImportGroupDefinitions,
    string[] AuditedWarnings);

/// <summary>
/// The state a save validation is checked against at commit: the field audit in use, the
/// updater's folder, the rewrite route and its engine, the core's readiness, the maintained tools,
/// the prepared configuration and the effects. <see cref="Fingerprint"/> tells two states apart.
/// </summary>
internal sealed record RuntimeValidationState(
    IConfigurationFieldAuditRunner Audit,
    string UpdaterPath,
    RewriteManager Engine,
    RewriteState Rewrite,
    string Readiness,
    string MaintainedTools,
    RuntimeValidationRenderState? Render,
    RuntimeValidationEffects Effects)
{
    internal string Fingerprint => RuntimeValidationInputs.Text(string.Join("\n",
        Audit.GetHashCode(), UpdaterPath, Engine.GetHashCode(), Engine.IsRunning, Rewrite.Normalized(),
        Readiness, MaintainedTools,
        Render is null ? "" : Render.Profile.Id + "|" + RuntimeValidationInputs.Text(Render.Configuration) + "|" +
            Render.ImportGroupDefinitions + "|" + string.Join("|", Render.AuditedWarnings),
        Effects));
}

internal static class RuntimeValidationFactory
{
    /// <summary>
    /// The current state for a save; <paramref name="effects"/> amends the effects read from the
    /// prepared profile (its revision, source and identity; installed inputs are left empty for
    /// the validation to fill).
    /// </summary>
    internal static RuntimeValidationState SaveCurrentState(
        IConfigurationFieldAuditRunner audit,
        string updaterProfilePath,
        RewriteManager rewrite,
        RewriteState rewriteState,
        string readiness,
        string maintainedTools,
        RuntimeValidationRenderState? render,
        Func<RuntimeValidationEffects, RuntimeValidationEffects> effects)
    {
        var profile = render?.Profile;
        var initial = new RuntimeValidationEffects(
            profile is null ? "" : RuntimeValidationInputs.Text(profile.Content),
            profile is null ? "" : RuntimeValidationInputs.Text(profile.SourceUrl),
            profile?.Id ?? "", "", "", "", "");
        return new RuntimeValidationState(audit, updaterProfilePath, rewrite, rewriteState.Normalized(),
            readiness, maintainedTools, render, effects(initial));
    }
}
