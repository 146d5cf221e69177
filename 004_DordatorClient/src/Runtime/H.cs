namespace Dordator.Client.Runtime;

// Stand-in for a hidden string table: the paths and field names behind these names were hidden
// from a reader and are not in the repository. Each member returns its own name and recovers no
// text.
internal static class H
{
    internal static string CurrentSelectorPrefix => nameof(CurrentSelectorPrefix);
    internal static string ProxySelectorsMember => nameof(ProxySelectorsMember);
    internal static string Id => nameof(Id);
    internal static string Plans => nameof(Plans);
}
