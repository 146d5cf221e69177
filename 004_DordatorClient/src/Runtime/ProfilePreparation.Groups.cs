namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    // The configuration's group list and a group's name, as ClientController reads them.
    internal const string ProxyGroupsField = mark.ProxyGroups;
    internal const string NameField = mark.Name;
    internal const string ProxiesField = mark.Proxies;
}
