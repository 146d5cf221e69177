namespace Dordator.Client.UI;

/// <summary>
/// The node sources the settings dialog shows as tabs: one for each profile, the active one with
/// its nodes. At most MaxNodeSourceTabs tabs are shown after the first.
/// </summary>
public sealed class NodeSourceProvider(ClientSnapshot state)
{
    public int MaxNodeSourceTabs => 8;

    public IReadOnlyList<NodeSourceEntry> Sources { get; } = state.Profiles
        .Select(profile => new NodeSourceEntry(profile,
            profile.Id == state.ProfileId ? state.Nodes.Select(node => node.Name).ToArray() : []))
        .ToArray();
}

/// <summary>One node source: a profile, its node names, and the policy of each core for it.</summary>
public sealed class NodeSourceEntry(ProfileItem profile, IReadOnlyList<string> nodes)
{
    public ProfileItem Profile { get; } = profile;
    public IReadOnlyList<string> Nodes { get; } = nodes;
    public CorePolicy FlClash { get; } = new(profile.IsManaged);
    public CorePolicy DualSelection { get; } = new(profile.IsManaged);
    public CorePolicy Singbox { get; } = new(profile.IsManaged);
}

/// <summary>A core's policy for a source: a managed profile's policy cannot be changed here.</summary>
public sealed record CorePolicy(bool ManagedPolicyReadOnly);
