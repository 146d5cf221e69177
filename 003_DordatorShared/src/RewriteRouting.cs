/*
 * Rewrites a Mihomo configuration in place so the listed hostnames go to a loopback HTTP proxy on
 * route.Port, while a loopback listener on route.UpstreamPort keeps routing by the profile's own
 * rules. Apply first checks ports, LAN binding, hostname count and reserved names, and throws
 * InvalidDataException before touching config if any check fails. It then puts the host rules
 * ahead of the original rules, copies the original rules into a named sub-rule set for the
 * upstream listener, adds the listener and proxy entries, and turns on sniffing so domain rules
 * see real hostnames.
 */
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dordator.Shared;

/// <summary>Agent-visible rewrite input for this Seat and catalog.</summary>
public sealed record RewriteRoute(int Port, int UpstreamPort,
    IReadOnlyList<string> Hostnames, bool RoutePlainHttp);

public static class RewriteRouting
{
    public const string ProxyName = "__RELAYDESK_REWRITE__";
    public const string ListenerName = "__RELAYDESK_REWRITE_UPSTREAM__";
    public const string RuleName = "__RELAYDESK_REWRITE_UPSTREAM_RULES__";

    public static void Apply(JsonObject config, RewriteRoute route, int controllerPort)
    {
        // A missing mixed-port is treated as 7890 in the port conflict check.
        var port = config["mixed-port"]?.GetValue<int>() ?? 7890;
        var controller = config["profile"]?["listen"]?.GetValue<string>();
        // -1 stands for an absent or unparsable controller address and can never equal a route
        // port, which must be 1 to 65535.
        var endpointPort = controller != null && System.Net.IPEndPoint.TryParse(controller, out var ep) ? ep.Port : -1;
        if (route.Port is < 1 or > 65535 || route.UpstreamPort is < 1 or > 65535 ||
            route.Port == route.UpstreamPort ||
            new[] { port, controllerPort, endpointPort }.Concat(CoreConfigurationPolicy.AdditionalInboundPorts(config))
                .Any(p => p == route.Port || p == route.UpstreamPort))
            throw new InvalidDataException("Rewrite port conflicts with an Agent-owned port");
        // A boolean allow-lan that is true is refused, as is a string value other than "udp".
        if (config["allow-lan"] is JsonValue lan &&
            ((lan.TryGetValue<bool>(out var allowLan) && allowLan) ||
             (lan.TryGetValue<string>(out var bind) && bind != "udp")))
            throw new InvalidDataException("Rewrite requires loopback-only Mihomo");
        // An empty host list is only allowed with RoutePlainHttp, which then becomes a catch-all
        // rule.
        if (route.Hostnames == null || route.Hostnames.Count > 256 ||
            (route.Hostnames.Count == 0 && !route.RoutePlainHttp))
            throw new InvalidDataException("Rewrite Host route is malformed");
        var original = config.ToJsonString();
        // This searches the whole serialized config, so the reserved names may not appear
        // anywhere, not just as keys.
        if (new[] { ListenerName, ProxyName, RuleName }.Any(original.Contains))
            throw new InvalidDataException("Profile already contains a management name");

        var hostRules = new JsonArray();
        foreach (var raw in route.Hostnames)
        {
            var value = raw?.ToLowerInvariant() ?? "";
            if (value.Length is > 253 or 0 || value.Any(c =>
                    !(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '*' or '?')))
                throw new InvalidDataException("Rewrite Host contains unsupported characters");
            // Both "*.example.com" and ".example.com" become the suffix "example.com".
            if (value.StartsWith("*.", StringComparison.Ordinal) || value.StartsWith('.'))
            {
                var suffix = value.TrimStart('*').TrimStart('.');
                if (suffix.Length == 0 || suffix.Contains('*') || suffix.Contains('?'))
                    throw new InvalidDataException("Wildcard Host must be a DNS suffix");
                hostRules.Add($"DOMAIN-SUFFIX,{suffix},{ProxyName}");
            }
            else if (value.Contains('*') || value.Contains('?'))
            {
                // "api?.host*" is escaped to "api\?\.host\*" and becomes the pattern
                // "^api.\.host.*$".
                var pattern = "^" + Regex.Escape(value).Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";
                hostRules.Add($"DOMAIN-REGEX,{pattern},{ProxyName}");
            }
            else hostRules.Add($"DOMAIN,{value.TrimEnd('.')},{ProxyName}");
        }
        // With no hostnames, all traffic entering through the rule chain goes to the rewrite
        // proxy.
        if (route.Hostnames.Count == 0 && route.RoutePlainHttp) hostRules.Add($"MATCH,{ProxyName}");

        // A profile with no rules is treated as sending everything DIRECT.
        var proxies = config["rules"] as JsonArray ?? new JsonArray("MATCH,DIRECT");
        var duplicatedProxies = config["sub-rules"] as JsonObject ?? new JsonObject();
        config["sub-rules"] = duplicatedProxies;
        duplicatedProxies[RuleName] = proxies.DeepClone();
        // The host rules come first, so they match before any of the profile's own rules.
        foreach (var proxy in proxies) hostRules.Add(proxy?.DeepClone());
        config["rules"] = hostRules;
        var listeners = config["listeners"] as JsonArray ?? [];
        listeners.Add(new JsonObject { ["name"] = ListenerName, ["type"] = "mixed", ["listen"] = "127.0.0.1", ["port"] = route.UpstreamPort, ["users"] = new JsonArray(), ["rule"] = RuleName });
        config["listeners"] = listeners;
        var proxies2 = config["proxies"] as JsonArray ?? [];
        proxies2.Add(new JsonObject { ["name"] = ProxyName, ["type"] = "http", ["server"] = "127.0.0.1", ["port"] = route.Port });
        config["proxies"] = proxies2;
        var sniffer = config["sniffer"] as JsonObject ?? [];
        sniffer["enable"] = true; sniffer["override-destination"] = true;
        var ports = sniffer["sniff"] as JsonObject ?? [];
        // Lower-case sniff keys are renamed to upper case unless an upper-case key already exists.
        // Defaults for HTTP on 80 and TLS on 443 are added only where missing.
        foreach (var key in new[] { "HTTP", "TLS", "QUIC" })
            if (ports.Remove(key.ToLowerInvariant(), out var node) && !ports.ContainsKey(key))
                ports[key] = node;
        ports["HTTP"] ??= new JsonObject { ["ports"] = new JsonArray(80), ["override-destination"] = true };
        ports["TLS"] ??= new JsonObject { ["ports"] = new JsonArray(443) };
        sniffer["sniff"] = ports;
        config["sniffer"] = sniffer;
    }
}
