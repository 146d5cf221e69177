/*
 * Holds a rewrite route's listening and upstream ports, its hostnames and a plain-HTTP flag, plus
 * three fixed reserved names.
 */
namespace Dordator.Client.Runtime;

public sealed record RewriteRoutingPlan(
    int Port, int UpstreamPort,
    IReadOnlyList<string> Hostnames,
    bool RoutePlainHttp)
{
    public const string ProxyName = "__RELAYDESK_REWRITE__";
    public const string ListenerName = "__RELAYDESK_REWRITE_UPSTREAM__";
    public const string RuleName = "__RELAYDESK_REWRITE_UPSTREAM_RULES__";
}
