namespace Dordator.Client.Runtime;

/// <summary>Notes appended to a node source refresh result.</summary>
internal static class NativeText
{
    internal const string ConnectionStateUnknownAction = "It is not known whether the running connection took the refreshed nodes; reconnect to be sure.";
    internal const string NodeRefreshCoreFailed = "The nodes were refreshed, but the running core could not reload them.";
}
