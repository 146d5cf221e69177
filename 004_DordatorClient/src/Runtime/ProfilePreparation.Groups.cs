namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    // The configuration's group list and a group's name, as ClientController reads them.
    internal const string ProxyGroupsField = CoreKeys.ProxyGroups;
    internal const string NameField = CoreKeys.Name;
    internal const string ProxiesField = CoreKeys.Proxies;
}
