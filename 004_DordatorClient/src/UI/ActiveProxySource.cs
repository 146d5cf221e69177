namespace Dordator.Client.UI;

/// <summary>
/// The profile the connection uses, as the settings dialog compares it before and after an edit:
/// its address, and the handles and keys taken from it while the dialog is open.
/// </summary>
public sealed class ActiveProxySource(ProfileItem? profile)
{
    public ProfileItem? Profile { get; } = profile;
    public List<Credential> SecurityHandles { get; } = [];
    public List<string> TransientKeys { get; } = [];

    /// <summary>The profile and its revision; a changed signature means the nodes changed.</summary>
    public string NodeSignature() => Profile is null ? string.Empty : Profile.Id + "@" + Profile.Revision;

    public string SecureUrlValue(Func<string, string> use) => use(Profile?.Source ?? string.Empty);
}
