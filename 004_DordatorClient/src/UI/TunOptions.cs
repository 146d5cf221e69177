/*
 * Checks user edits to a profile's TUN settings and merges them into its JSON object. Apply runs
 * Validate first, then writes only the fields that are set, so the others keep their existing JSON
 * values. Multi-line text fields become JSON string arrays with one entry per non-empty trimmed
 * line.
 */
using System.Text.Json.Nodes;

namespace Dordator.Client.UI;

/// <summary>
/// Editable overlay for the TUN object of a profile.
/// Null or blank fields leave the existing values unchanged.
/// </summary>
public sealed record TunOptions(
    string? Stack = null,
    uint? Mtu = null,
    bool? AutoRoute = null,
    bool? StrictRoute = null,
    bool? DetectInterface = null,
    string? ExcludedRoutes = null,
    string? DnsHijack = null)
{
    internal void Validate()
    {
        // Only these three values pass, compared case-sensitively; a null Stack is not checked.
        if (Stack is not null and not "system" and not "gvisor" and not "mixed")
            throw new InvalidDataException("TUN stack must be system, gvisor or mixed.");
        foreach (var route in Items(ExcludedRoutes))
        {
            var parts = route.Split('/');
            if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var net) ||
                !int.TryParse(parts[1], out var bits) || bits < 0 ||
                bits > (net.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
                throw new InvalidDataException("Excluded route must use CIDR notation.");
        }
    }

    /// <summary>
    /// Null or whitespace-only text gives no items. Splitting on both CR and LF, with empty entries
    /// removed, means CRLF line endings leave no blank entries.
    /// </summary>
    static string[] Items(string? text) => text is null || text.Trim() == ""
        ? []
        : text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal void Apply(JsonObject tun)
    {
        Validate();
        if (Stack is not null) tun["stack"] = Stack;
        if (Mtu is { } mtu) tun["mtu"] = mtu;
        if (AutoRoute is { } autoRoute) tun["auto-route"] = autoRoute;
        if (StrictRoute is { } strict) tun["strict-route"] = strict;
        if (DetectInterface is { } detect) tun["auto-detect-interface"] = detect;
        // The whitespace guard matches Items, so blank text never replaces an existing list with
        // an empty array.
        if (!string.IsNullOrWhiteSpace(ExcludedRoutes)) tun["route-exclude-address"] = Array(ExcludedRoutes);
        if (!string.IsNullOrWhiteSpace(DnsHijack)) tun["dns-hijack"] = Array(DnsHijack);
    }

    static JsonArray Array(string text) => new(Items(text)
        .Select(s => JsonValue.Create(s))
        .ToArray());
}
