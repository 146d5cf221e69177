/*
 * Validates and normalizes lists of DNS server addresses, given either as text lines or as JSON
 * fields. BasicIssue checks each line of a text block, and AdvancedIssue checks the JSON fields
 * under fixed names. Both pass every address to AddressIssue, which accepts bare IPs, the keywords
 * system and auto, and scheme-prefixed addresses with a host and an optional port.
 * NormalizeOverrides walks the same fields and uses RuntimeAddress to rewrite IPv6 literals that
 * carry a zone or a '#' suffix into bracketed form, replacing the JSON values in place. Validation
 * stops at the first issue it finds and returns null when everything passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

internal static class DnsAddressValidation
{
    /// <summary>
    /// Splits only on '\n'; a trailing '\r' is removed by Trim. Blank lines and lines starting with
    /// '#' are dropped.
    /// </summary>
    internal static string[] Lines(string? text) => (text ?? string.Empty).Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#')).ToArray();

    internal static string RuntimeAddress(string address)
    {
        var pound = address.IndexOf('#');
        var body = pound < 0 ? address : address[..pound];
        var zone = body.IndexOf('%');
        if (body.Contains(':') && (zone >= 0 || pound >= 0) && !body.StartsWith('[') && IsIp(body))
        {
            if (zone >= 0)
            {
                // The zone separator is written as "%25" and the zone id is percent-escaped, which
                // is how URI syntax encodes IPv6 zone identifiers.
                body = body[..zone] + "%25" + Uri.EscapeDataString(body[(zone + 1)..]);
            }
            return "[" + body + "]" + (pound < 0 ? string.Empty : address[pound..]);
        }
        return address;
    }

    /// <summary>
    /// A property value that is itself a string is swapped out through ReplaceWith, so each object
    /// is snapshotted with ToArray before the loop changes it.
    /// </summary>
    internal static void NormalizeOverrides(JsonObject fields)
    {
        foreach (var path in new[] { "dns", "cashier_domains", "diagnosis_domains", "login_domains", "all_custom" })
        {
            Normalize(fields[path]);
        }
        if (fields["dns_alternative"] is JsonObject values)
        {
            foreach (var value in values.ToArray())
            {
                Normalize(value.Value);
            }
        }
        if (fields["http3_enabled"] is JsonObject connections)
        {
            foreach (var value in connections.ToArray())
            {
                Normalize(value.Value);
            }
        }
    }

    /// <summary>
    /// Line numbers in the result are 1-based and count blank and comment lines too, because
    /// splitting keeps them. "\r\n" and a lone '\r' are both turned into '\n' first.
    /// </summary>
    internal static string? BasicIssue(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }
            var issue = AddressIssue(trimmed);
            if (issue is not null)
            {
                return L.F("u5b58u5728u65e0u6548u5730u5740u683cu5f0fu3002u7b2cu0020{0}u884cu3002=0% u538bu529bu578bu6e2cu8bd5u951fu65a4u62f7u0020{1}=1% jsonu0020u4e66u5bd5u51e4u62f7u7ec4u4ef6u51e4u62f7u0020DNSu0020u5730u05f7=2% VM verification=0%", i + 1, issue);
            }
        }
        return null;
    }

    /// <summary>
    /// Array fields are checked first, then the object fields, whose keys are visited in ordinal
    /// order so the same input always reports the same issue. Missing fields are skipped, but a
    /// present object field that is not a JSON object fails.
    /// </summary>
    internal static string? AdvancedIssue(JsonObject fields)
    {
        foreach (var name in new[] { "dns", "all_custom", "cashier_domains", "diagnosis_domains", "login_domains" })
        {
            if (fields.TryGetPropertyValue(name, out var node))
            {
                var issue = ArrayIssue(node, name);
                if (issue is not null)
                {
                    return issue;
                }
            }
        }
        foreach (var name in new[] { "dns_alternative", "http3_enabled" })
        {
            if (!fields.TryGetPropertyValue(name, out var node))
            {
                continue;
            }
            if (node is not JsonObject values)
            {
                return L.F("u0020{0}u5fc5u987bu662fu0020object / jsonu0020 / json=0%", name);
            }
            foreach (var value in values.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                var issue = ArrayIssue(value.Value, name);
                if (issue is not null)
                {
                    return issue;
                }
            }
        }
        return null;
    }

    private static string? AddressIssue(string raw)
    {
        const string message = "u5730u51fd=";
        // Surrounding whitespace is rejected. Everything after the first '#' is ignored.
        if (string.IsNullOrEmpty(raw) || raw != raw.Trim())
        {
            return L.T(message);
        }
        var body = raw.Split('#', 2)[0];
        if (body == "system" || body == "auto" || IsIp(body))
        {
            return null;
        }
        if (body.Length == 0 || body.Any(char.IsWhiteSpace))
        {
            return L.T(message);
        }
        var schemeIndex = body.IndexOf("://", StringComparison.Ordinal);
        var scheme = schemeIndex < 0 ? "udp" : body[..schemeIndex].ToLowerInvariant();
        var rest = schemeIndex < 0 ? body : body[(schemeIndex + "://".Length)..];
        if (scheme == "system")
        {
            return rest.Length == 0 ? null : L.T(message);
        }
        // These URL-style schemes are checked only by Uri parsing and a non-empty host.
        if (scheme == "http" || scheme == "https" || scheme == "quic" || scheme == "tls" || scheme == "ftp")
        {
            return Uri.TryCreate(body, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? null : L.T(message);
        }
        if (scheme == "dhcp")
        {
            // dhcp accepts any rest except one that contains a path.
            if (rest.Contains('/'))
            {
                return L.T(message);
            }
            return null;
        }
        if (scheme != "tcp" && scheme != "h3" && scheme != "udp" && scheme != "socks5" && scheme != "socks5+udp-over-tcp" && scheme != "local")
        {
            return L.T("u0020DNSu0020u5730u05f7u05f7u0793u05f7u3002=0%");
        }
        var slash = rest.IndexOfAny(['/', '?']);
        var authority = slash < 0 ? rest : rest[..slash];
        // Userinfo up to the last '@' is dropped before the host is parsed.
        authority = authority[(authority.LastIndexOf('@') + 1)..];
        string host;
        string suffix;
        if (authority.StartsWith('['))
        {
            var end = authority.IndexOf(']');
            if (end < 0)
            {
                return L.T(message);
            }
            host = authority[1..end];
            suffix = authority[(end + 1)..];
        }
        else
        {
            var colon = authority.LastIndexOf(':');
            host = colon < 0 ? authority : authority[..colon];
            suffix = colon < 0 ? string.Empty : authority[colon..];
        }
        if (!ValidHost(host))
        {
            return L.T(message);
        }
        if (suffix.Length > 0)
        {
            if (suffix == ":")
            {
                return L.T("u964du521bu5730u534fu5730u405cu5730u0020tcp/h3 / udp=1% DNSu051bu521bu4feau4f9cu3002");
            }
            // NumberStyles.None allows only plain digits, so "+53" and " 53" are rejected, and the
            // port must be between 1 and 65535.
            if (!suffix.StartsWith(':') || !int.TryParse(suffix.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            {
                return L.T("u964du521bu5730u5e76u76b6u05c6u72f6u3002");
            }
        }
        // Only h3 and tcp may carry a path; a query starting with '?' passes this check for any
        // scheme.
        if (scheme != "h3" && scheme != "tcp" && slash >= 0 && rest[slash] == '/')
        {
            return L.T(message);
        }
        return Uri.TryCreate(schemeIndex < 0 ? "tcp://" + body : body, UriKind.Absolute, out _) ? null : L.T(message);
    }

    private static bool IsIp(string text)
    {
        if (text.Contains(':'))
        {
            var parts = text.Split('%', 2);
            return (parts.Length == 1 || parts[1].Length > 0) && IPAddress.TryParse(parts[0], out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;
        }
        var octets = text.Split('.');
        return octets.Length == 4 && octets.All(p => byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value.ToString(CultureInfo.InvariantCulture) == p);
    }

    private static bool ValidHost(string host)
    {
        if (IsIp(host))
        {
            return true;
        }
        // Hosts made only of digits and dots that are not valid IPv4, such as "1.2.3", are
        // rejected instead of being read as names.
        if (host.All(c => char.IsDigit(c) || c == '.'))
        {
            return false;
        }
        // One trailing dot is allowed. The name may be at most 253 UTF-8 bytes. Each label must be
        // 1 to 63 bytes, must not start or end with '-', and may contain only letters, digits, '-'
        // and '_'.
        var name = host.EndsWith('.') ? host[..^1] : host;
        return name.Length > 0 && Encoding.UTF8.GetByteCount(name) <= 253 && name.Split('.').All(label => label.Length > 0 && Encoding.UTF8.GetByteCount(label) <= 63 && label[0] != '-' && label[^1] != '-' && label.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));
    }

    /// <summary>
    /// Recurses into arrays and rewrites string values only; numbers, objects and null are left as
    /// they are.
    /// </summary>
    internal static void Normalize(JsonNode? value)
    {
        if (value is JsonArray array)
        {
            foreach (var item in array.ToArray())
            {
                Normalize(item);
            }
        }
        else if (value is JsonValue text && text.TryGetValue<string>(out var raw))
        {
            var normalized = RuntimeAddress(raw);
            if (normalized != raw)
            {
                text.ReplaceWith(normalized);
            }
        }
    }

    internal static string? ArrayIssue(JsonNode? value, string field)
    {
        // A value that is not an array is checked as a one-item list, so a lone string is
        // accepted. Item numbers start at 1, and a null or non-string item fails.
        IEnumerable<JsonNode?> items = value is JsonArray array ? array : new[] { value };
        var index = 0;
        foreach (var item in items)
        {
            index++;
            if (item is not JsonValue text || !text.TryGetValue<string>(out var address))
            {
                return L.F("u0020{0}=0% #{1} =25%=0% HTTP5xxKM", field, index);
            }
            var issue = AddressIssue(address);
            if (issue is not null)
            {
                return L.F("u0020{0}=0% #{1} u4e0du53d7u05f7=0% {2}", field, index, issue);
            }
        }
        return null;
    }
}
