/*
 * Parses proxy share text of several schemes into profile JsonObjects with fixed field names,
 * throwing InvalidDataException with a localized message on any malformed part and reporting
 * tolerated oddities through the warning callback. ParseMieru expands one link into one profile
 * per port and protocol pair, and passes an estimated size for them to ReserveShareBytes before
 * building them. ParseSsr decodes a Base64 payload, and NormalizeShadowsocks rewrites a link into
 * one form with percent-escaped user info rather than parsing it. ParseVmessJson validates a JSON
 * object and collects its host, path and type fields into a string dictionary.
 * ExtractVmessWebSocketEarlyData moves early-data keys from the path into that dictionary,
 * Transport removes the keys it uses, and ParseVmessJson then rejects any non-empty key left over.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;

namespace Dordator.Client.Runtime
{
    public static partial class ProfilePreparation
    {
        /// <summary>
        /// Validates one link and returns one profile per port entry, in query order; when single
        /// is true exactly one port entry is required. nodeBytes and budgetFailed are only passed
        /// through to ReserveShareBytes.
        /// </summary>
        private static JsonObject[] ParseMieru(
            string input,
            Action<string> warning,
            bool single,
            ref long nodeBytes,
            ref bool budgetFailed)
        {
            // The raw input may hold no whitespace and must parse as an absolute URI with a
            // non-empty host.
            if (input.Any(char.IsWhiteSpace) || !Uri.TryCreate(input, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
            {
                throw new InvalidDataException(L.T("6pA6NuaUt8o2qovm6JSDLEHJJguDvbhjOCSVdsOgS0hh+7XL"));
            }
            // The authority is cut again from the raw text after its first nine characters, up to
            // the first '/', '?' or '#'. Everything up to the last '@' is then dropped, so
            // hostPort is the host exactly as written.
            string authority = input[9..].Split(['/', '?', '#'], 2)[0];
            string hostPort = authority[(authority.LastIndexOf('@') + 1)..];
            // No explicit port may follow the host: a bracketed host must end with ']', and an
            // unbracketed one may hold no ':'. For example "[::1]" passes while "[::1]:80" and
            // "host:80" fail, because ports come only from the query.
            bool invalid = hostPort.StartsWith('[') ? !hostPort.EndsWith(']') : hostPort.Contains(':');
            if (!invalid)
            {
                string path = Uri.UnescapeDataString(uri.AbsolutePath);
                // After unescaping, the path must be empty or a lone '/'.
                invalid = path is not ("" or "/");
            }

            if (invalid)
            {
                throw new InvalidDataException(L.T("r2NRiR2tvEKZdFENBePjY7l38ueYqY838ZOunEhJ64ffFrZTiPtd24kojqafe2gj"));
            }

            List<string> ports = [];
            List<string> protocols = [];
            Dictionary<string, string> values = new(StringComparer.Ordinal);

            // Every pair must have an allowed name and a non-empty value. A link with no query
            // yields one empty pair here, so it fails this check rather than the port count check
            // below.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                var item = pair.Split('=', 2);
                string name = Uri.UnescapeDataString(item[0]);
                string item2 = item.Length == 2 ? Uri.UnescapeDataString(item[1]) : "";
                bool valid = name == "port" || name == "protocol" || name == "profile" || name == "mtu" || name == "multiplexing" || name == "handshake-mode";
                if (!valid || item2.Length == 0)
                {
                    throw new InvalidDataException(L.T("qi9t3GAlDS4uTiIlC0niDTaJzR65ii3fGxShcoodr5wz3jJG8Sq0QoQ5daY0DXRa"));
                }

                // port and protocol may repeat and are paired by position, and protocol is
                // upper-cased so "tcp" and "TCP" match. Any other name may repeat only with the
                // same value, which just raises a warning.
                if (name == "port")
                {
                    ports.Add(item2);
                }
                else if (name == "protocol")
                {
                    protocols.Add(item2.ToUpperInvariant());
                }
                else if (values.TryGetValue(name, out string? existing))
                {
                    if (existing != item2)
                    {
                        throw new InvalidDataException(L.T("ni4VDzvgpgTK6wpSotW4Hh4vYUKKjf03EpjhhjxpPzoKosPpNVa7fRWrpr6gLeki"));
                    }
                    warning?.Invoke(L.T("xmKsRExqBNh2Ih8EAtztICq8siqg2YMAZBYsjSvWzb5fpnk24cv0zAJ0bx4HdDr6"));
                }
                else
                {
                    values.Add(name, item2);
                }
            }

            // Each port needs its own protocol and at least one pair must exist, so
            // "port=1&port=2&protocol=tcp" fails.
            if (ports.Count == 0 || ports.Count != protocols.Count)
            {
                throw new InvalidDataException(L.T("mkl0ckiEj01mOksKsbYYKR8qxQl1DWzoZdlHEGHWoecUgHu5jBxaEY795lyAoNqH"));
            }
            if (single && ports.Count != 1)
            {
                throw new InvalidDataException(L.T("sXzfvvhwlsUM4vThwEv04zlGRs2WQfMMyqeo4eyER9bppnp5Y9McrnZlzjiCbFx6"));
            }
            // The display name may come from the fragment or from the profile parameter, but not
            // both. A '#' in the raw input selects the fragment even when it is empty; otherwise
            // profile is used, then the host without brackets.
            if (input.Contains('#') && values.ContainsKey("profile"))
            {
                throw new InvalidDataException(L.T("rwqGKuebDaLEwg4JTrFLMKbn2wXqkVQcuKSkD88bSXbWnaAS1wwbfMtBaba7j8cV"));
            }

            string name2 = input.Contains('#') ? Uri.UnescapeDataString(uri.Fragment.Length == 0 ? "" : uri.Fragment[1..]) : values.GetValueOrDefault("profile") ?? uri.Host.Trim('[', ']');
            string credentials = uri.UserInfo;
            // User info splits at its first ':' into username and password; with no ':' the whole
            // text is the username and the password is empty.
            int colon = credentials.IndexOf(':');
            var prototype = new JsonObject
            {
                ["type"] = "profile",
                ["server"] = uri.Host.Trim('[', ']'),
                ["username"] = Uri.UnescapeDataString(colon < 0 ? credentials : credentials[..colon]),
                ["password"] = colon < 0 ? "" : Uri.UnescapeDataString(credentials[(colon + 1)..]),
                ["udp"] = true
            };
            foreach (string optional in new[] { "mtu", "multiplexing", "handshake-mode" })
            {
                if (values.TryGetValue(optional, out string? value))
                {
                    prototype[optional] = value;
                }
            }

            // expanded keeps each single port as a number and 0 for a range, which stays text in
            // the profile.
            var expanded = new int[ports.Count];
            long total = 0;
            // Before any profile is built, total estimates the encoded size of all of them. Each
            // entry adds the prototype JSON, the escaped name, fixed literal lengths and
            // separators, plus the escaped port text twice for a range or the port text and its
            // digits for a single port. The sum goes to ReserveShareBytes before the profiles are
            // allocated.
            int profileOverhead = Encoding.UTF8.GetByteCount(prototype.ToJsonString());
            int profileNameBytes = JsonEncodedText.Encode(name2).EncodedUtf8Bytes.Length;
            for (int index = 0; index < ports.Count; index++)
            {
                string protocol = protocols[index];
                if (protocol != "TCP" && protocol != "UDP")
                {
                    throw new InvalidDataException(L.T("j2XCBSyuBJbS8Tp5Q1joNEkTLypgvXFH2kmwl2WNwvSBZBLg0lHPoa3mo80dd2rs"));
                }

                string port = ports[index];
                if (port.Contains('\0') || port.Any(char.IsWhiteSpace))
                {
                    throw new InvalidDataException(L.T("2f_IDDLEhq3NQnEoK_lGg3J8ZsGT00fd0P3MwCYU_tO7YDVNZR9T_NGScwEiseq8"));
                }
                // A range such as "1000-2000" needs exactly two bounds, each from 1 to 65535, with
                // the first no larger than the second; "2000-1000" and "1-2-3" fail.
                if (port.Contains('-'))
                {
                    string[] range = port.Split('-');
                    if (range.Length != 2 || Integer(range[0], "port", 1, 65535) > Integer(range[1], "port", 1, 65535))
                    {
                        throw new InvalidDataException(L.T("6HgrN0bM6YBR9C2myPjJIe5F6mMiM8tCQmath1PNkQasYr5maJT1ueFjJOj_2qbP"));
                    }
                }
                else
                {
                    expanded[index] = Integer(port, "port", 1, 65535);
                }
                int portTextBytes = JsonEncodedText.Encode(port).EncodedUtf8Bytes.Length;
                total += profileOverhead + "gOX5A7jFCtm8tHtj530tH8dcoGbKoj9WMfEfVUGUwA5B_UDL".Length + profileNameBytes
                    + 1 + portTextBytes + 1 + 3 + (expanded[index] == 0
                    ? "6oqmDHQ9eOevS0sSwfPASZt43lbm02LwLEF6msY7gwkddxK2".Length + portTextBytes
                    : "bR5k8U5Yy42G8nyofeb3U1JPb_9Z9TQdYPLMSZHj75k_UG7PELKN3ChCVm".Length + expanded[index].ToString(CultureInfo.InvariantCulture).Length);
            }
            ReserveShareBytes(total, ref nodeBytes, ref budgetFailed);

            var profiles = new JsonObject[ports.Count];
            for (int index = 0; index < profiles.Length; index++)
            {
                // Each profile is a deep clone, so profiles share no nodes. Its name joins the
                // display name, port text and protocol, for example "home:443/TCP" or
                // "home:1000-2000/UDP".
                var node = prototype.DeepClone().AsObject();
                node["name"] = name2 + ":" + ports[index] + "/" + protocols[index];
                node["protocol"] = protocols[index];
                if (expanded[index] == 0)
                {
                    node["port"] = ports[index];
                }
                else
                {
                    node["port"] = expanded[index];
                }
                profiles[index] = node;
            }
            return profiles;
        }
        /// <summary>
        /// Decodes the Base64 text after the first six characters, splits it at a fixed separator
        /// into a host part and an optional query part, and builds one profile. Every encoded field
        /// goes through Decode, which fails on bad Base64.
        /// </summary>
        private static JsonObject ParseSsr(string input, Action<string> warning)
        {
            string Decode(string value) => TryBase64(value) ?? throw new InvalidDataException(L.T("WmFZWQaI1Fwj6dTHmc8Q3nh1_qJpxDJgDElMfiHlNTxlkVFsRSBy9jjfX2YPX4tL"));
            string payload = TryBase64(input[6..]) ?? throw new InvalidDataException(L.T("bT0vbnk4jUzJy_Al6EZxismgSy34aCZOUYUucHVEzpKi6QKFgGUTKZ4cWYs6hfBb"));
            string[] parts = payload.Split("cp7EosFDKsoY5RDpZFyoshkpy7AOUZISdj_SDM4d0zrBZrWd");
            if (parts.Length > 2)
            {
                throw new InvalidDataException(L.T("xzz7asm_xP6_tES54zA6bR6hGTLgk1McLXvOTF_Twh3P1_Qa_6aBUT9Ow9ZR3c5c"));
            }
            // The last five ':' fields are port, protocol, cipher, obfs and the Base64 password,
            // and all earlier fields are joined back as the server so IPv6 hosts keep their
            // colons. For "[::1]" plus five fields, Split gives eight items, tail is 2, and the
            // server "[::1]" is trimmed to "::1".
            string[] host = parts[0].Split(':');
            if (host.Length < 6)
            {
                throw new InvalidDataException(L.T("1w7a7BhUhh6hq6nvir8SLcZvVH495LZhJUHFR_nJ1eNdOzn_t5WPXTVBBVK_7CP9"));
            }
            int tail = host.Length - 6;
            string server = string.Join(':', host.Take(tail + 1)).Trim('[', ']');
            string portText = host[tail + 1];
            // The port must be digits with an optional sign that parse into 1 to 65535; a NUL
            // character or a blank server fails.
            if (string.IsNullOrWhiteSpace(server) || portText.Contains('\0') || !long.TryParse(portText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long port) || port is < 1 or > 65535)
            {
                throw new InvalidDataException(L.T("kCZ3scOm6yhaneFMpw5EvDh3tRVHxswupf__DwSDYgX0qtDyv1n1uDIDOFqvltrV"));
            }

            string query = parts.Length == 2 ? parts[1] : "";
            // The query part may hold no '#', may not start with '?', and may have no empty pair
            // such as the one in "a=1&&b=2". Only the password, obfs, protocol and group keys with
            // non-empty values are accepted.
            if (query.Contains('#') || query.StartsWith('?') || query.Length > 0 && query.Split('&').Any(x => x.Length == 0))
            {
                throw new InvalidDataException(L.T("irUcu0fJi9BpIPFhBGMjIbh3VzUCFlYfZzq6IyJgLdEz8HY_EI1sjijT54TNxUWi"));
            }
            var values = Query(query);
            foreach (var item in values)
            {
                bool valid = item.Key == "password" || item.Key == "obfs" || item.Key == "protocol" || item.Key == "group";
                if (!valid || item.Value.Length == 0)
                {
                    throw new InvalidDataException(L.T("wdxjgAM9Mj3VG7TDpbZT8t6HwPYWkrXk65BRwWnFARaPK6Bb5oaieDg0muy7r2nI"));
                }
            }

            var profile = new JsonObject
            {
                ["name"] = server,
                ["type"] = "shadowsocksr",
                ["server"] = server,
                ["port"] = (int)port,
                ["protocol"] = host[tail + 2],
                ["cipher"] = host[tail + 3],
                ["obfs"] = host[tail + 4],
                ["password"] = Decode(host[tail + 5]),
                ["udp"] = true
            };
            // Each query value present is Base64-decoded and overwrites its target: password's
            // value becomes the name, obfs's becomes plugin, and protocol's replaces the protocol
            // from the host part.
            foreach (var map in new (string Source, string Target)[] { ("password", "name"), ("obfs", "plugin"), ("protocol", "protocol") })
            {
                if (values.TryGetValue(map.Source, out string? value))
                {
                    profile[map.Target] = Decode(value);
                }
            }
            // group is decoded only so that a malformed value still fails; its content is dropped
            // with a warning.
            if (values.TryGetValue("group", out string? group))
            {
                Decode(group);
                warning?.Invoke(L.T("YgekZAMqMSTj9x_qjxma1WAKIP_pShsUBOk7zYRaTc6Oy_MF"));
            }
            return profile;
        }

        private static string NormalizeShadowsocks(string text)
        {
            string body = text[5..];
            int fragment = body.IndexOf('#');
            string suffix = fragment >= 0 ? body[fragment..] : "";
            if (fragment >= 0)
            {
                body = body[..fragment];
            }

            // A body with no '@' is treated as entirely Base64, and after decoding it must contain
            // an '@'.
            bool whole = !body.Contains('@');
            if (whole)
            {
                body = TryBase64(body) ?? throw new InvalidDataException(L.T("pJo3KghdfZCr7YXSGrenmRN3oIgu4y4JziSjT98I4caT4oR2m5Snbmcr1n7i4Kxb"));
            }
            // The last '@' splits user info from the host, so an '@' inside the password survives;
            // the user info must be non-empty.
            int separator = body.LastIndexOf('@');
            if (separator < 1)
            {
                throw new InvalidDataException(L.T("sDT0wZ1a3vgECUWkB076CErIXSQ_QpkdCutW1nbxtOxQW3PrV95OFD1hUf0bCzyA"));
            }

            string userInfo = body[..separator];
            // Base64 user info is decoded to "method:password", and it or user info from a Base64
            // body is re-escaped part by part, so later URI parsing sees plain percent-encoding.
            // A method that is empty or missing fails.
            if (whole || !userInfo.Contains(':'))
            {
                if (!userInfo.Contains(':'))
                {
                    userInfo = TryBase64(Uri.UnescapeDataString(userInfo)) ?? throw new InvalidDataException(L.T("oZ8KyvyCLkF9LvppObrqtZi6I1xW7rRWRGIKpk83LYV03lkp3y7LamPJylpKVGur"));
                }
                int split = userInfo.IndexOf(':');
                if (split < 1)
                {
                    throw new InvalidDataException(L.T("bBIQAkPDjEyKqM6zDoCNhOZ4FDY5ZCfDptDCkehfOA1S4lDc"));
                }
                userInfo = Uri.EscapeDataString(userInfo[..split]) + ":" + Uri.EscapeDataString(userInfo[(split + 1)..]);
            }

            return "ss://" + userInfo + body[separator..] + suffix;
        }
        /// <summary>
        /// Validates a VMess JSON object field by field and builds a profile; unknown keys, bad
        /// values and any transport field the chosen network does not use all fail.
        /// </summary>
        private static JsonObject ParseVmessJson(string text)
        {
            var json = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException(L.T("Uzyb5lyXKM4cRcQ_WNmb18cwNItyrSqGlXVHGN9JnlIM7eLF"));
            var fields = new HashSet<string>
            {
                "v", "ps", "add", "port", "id", "aid", "scy", "net", "type", "host", "path", "alpn", "sni", "tls", "fp",
                "allowInsecure"
            };
            if (json.Any(pair => !fields.Contains(pair.Key)))
            {
                throw new InvalidDataException(L.T("5PsMuxBoPiRUH16TRR9U9ZkFocKDupgiW1ln27z8B4yYRMiJPzEHW0oWa_6CMOqr"));
            }

            // An empty net passes this check and becomes tcp through the default given further
            // down.
            string protocol = Text(json, "net");
            if (protocol is not ("" or "tcp" or "h2" or "http" or "ws" or "grpc" or "httpupgrade"))
            {
                throw new InvalidDataException(L.T("7zz6rNAXUgvLYd3EIOoTNqVdqM7Bq1oWlxEz0SVpgN7svR7J"));
            }
            foreach (var item in json)
            {
                // Every value must be a JSON scalar. Only v, net, port, aid and allowInsecure may
                // be a non-string scalar, such as a number or boolean.
                if (item.Value is not JsonValue value || !(value.TryGetValue<string>(out _) || item.Key is "v" or "net" or "port" or "aid" or "allowInsecure"))
                {
                    throw new InvalidDataException(L.T("bpe4nfGyudLe3c6Qe9BmoK6t_EcaJsGchNrxW9IPPIv7VHq5z20TT975d_DkYXGU"));
                }
            }

            string server = Text(json, "add");
            string id = Text(json, "id");
            // add must be non-empty and id must parse as a GUID.
            if (server.Length == 0 || !Guid.TryParse(id, out _))
            {
                throw new InvalidDataException(L.T("4gkjAHL74Z_ksP_qBJGkZ03KEPHebIQAahFXtuK8IytsSrt3"));
            }
            // port must be 1 to 65535, aid defaults to "0" and must be non-negative, scy defaults
            // to "auto", and the server doubles as the name when ps gives none.
            var profile = new JsonObject
            {
                ["name"] = Text(json, "ps", server),
                ["type"] = "vmess",
                ["server"] = server,
                ["port"] = Integer(Text(json, "port"), "port", 1, 65535),
                ["uuid"] = id,
                ["alterId"] = Integer(Text(json, "aid", "0"), "aid", 0, int.MaxValue),
                ["cipher"] = Text(json, "scy", "auto"),
                ["udp"] = true
            };
            // A tls value of "tls" turns TLS on, "" and "none" leave the field out, and anything
            // else fails.
            string tls = Text(json, "tls");
            if (tls == "tls") profile["tls"] = true;
            else if (tls is not ("" or "none")) throw new InvalidDataException(L.T("bRhhORbRLVBKPpqoCibLURhS6ej6uIiYUVGPIqES0KKSA8YL"));
            string fingerprint = Text(json, "fp");
            if (fingerprint.Length > 0) profile["client-fingerprint"] = fingerprint;
            string serverName = Text(json, "sni");
            if (serverName.Length > 0) profile["servername"] = serverName;
            string alpn = Text(json, "alpn");
            if (alpn.Length > 0) profile["alpn"] = Strings(alpn.Split(','));
            JsonNode? insecure = json["allowInsecure"];
            if (insecure is not null) profile["skip-cert-verify"] = Boolean(insecure.ToString(), "allowInsecure");

            // transport collects host and path as text for Transport, which removes each key it
            // uses. Keys still holding non-empty text afterwards are fields the network ignores
            // and fail the profile; for example a host set on a grpc network is left over and
            // fails.
            var transport = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string field in new[] { "host", "path" })
            {
                if (json[field] is JsonNode value) transport[field] = value.ToString();
            }
            // type "http" asks for an HTTP header over tcp and is passed on as headerType; "" and
            // "none" add nothing.
            if (Text(json, "type") == "http") transport["headerType"] = "http";
            else
            {
                string type = Text(json, "type");
                if (type is not ("" or "none")) throw new InvalidDataException(L.T("DHO3TCqNWGjPntf0bnjM36Z3OtbRBEdbY98u9YiUR8hWoI8r"));
            }

            string network = Text(json, "net", "tcp");
            if (Text(json, "type") == "http" && network != "tcp") throw new InvalidDataException(L.T("VmessHttpHeaderRequiresTcp"));
            // VMess net "http" means HTTP/2 here and is renamed to h2, while HTTP/1 headers come
            // only from type "http" on tcp. Early-data keys are lifted out of a ws path and
            // rejected on httpupgrade, and for grpc the path becomes the service name.
            if (network == "http") network = "h2";
            if (network is "ws" or "httpupgrade") ExtractVmessWebSocketEarlyData(transport, network == "ws");
            if (network == "grpc" && transport.Remove("path", out string? servicePath)) transport["serviceName"] = servicePath;
            Transport(profile, transport, network);
            if (transport.Any(x => x.Value.Length > 0))
            {
                throw new InvalidDataException(L.T("yX6p_Ga3u47ctUXrIecezaXHLn7fYRITrgxC_p3kLAqiFRpN"));
            }
            return profile;
        }
        /// <summary>
        /// Moves ed and eh pairs from the query of transport's path into transport itself and
        /// rewrites the path without them, keeping other pairs in order and the fragment as
        /// written. With allowed false any ed or eh fails. For example "/ws?ed=2048&amp;x=1#f"
        /// yields ed "2048" and path "/ws?x=1#f", and "/ws?ed=2048" yields path "/ws".
        /// </summary>
        private static void ExtractVmessWebSocketEarlyData(
            Dictionary<string, string> transport,
            bool allowed)
        {
            if (!transport.TryGetValue("path", out string? rawPath))
            {
                return;
            }

            int fragment = rawPath.IndexOf('#');
            int query = rawPath.IndexOf('?');
            // A path with no '?', or whose first '?' lies inside the fragment, has no query and is
            // left unchanged.
            if (query < 0 || (fragment >= 0 && query > fragment))
            {
                return;
            }

            int querySourceLimit = fragment >= 0 ? fragment : rawPath.Length;
            var retained = new StringBuilder();
            bool firstPair = true;
            bool suppressed = false;
            int pairStart = query + 1;
            // Pairs are scanned in place between the '?' and the fragment or the end; an empty
            // query gives one empty pair that is kept as it is.
            while (pairStart <= querySourceLimit)
            {
                int pairEnd = rawPath.IndexOf('&', pairStart, querySourceLimit - pairStart);
                if (pairEnd < 0)
                {
                    pairEnd = querySourceLimit;
                }
                int separator = rawPath.IndexOf('=', pairStart, pairEnd - pairStart);
                string key = Uri.UnescapeDataString(rawPath[pairStart..(separator >= 0 ? separator : pairEnd)]);
                if (key is "ed" or "eh")
                {
                    // Each early-data pair needs a non-empty value, ed must be a non-negative
                    // integer, and a repeated key fails through TryAdd.
                    if (!allowed || separator < 0 || separator + 1 == pairEnd)
                    {
                        throw new InvalidDataException(L.T("4ufbx4KzP48HGvvvKZfi8QeXQ_NOWSmrQ1Ki4qFYAL8z9b8k"));
                    }

                    string value = Uri.UnescapeDataString(rawPath[(separator + 1)..pairEnd]);
                    if (key == "ed" && (value.Contains('\0') || !int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int earlyDataSize) || earlyDataSize < 0))
                    {
                        throw new InvalidDataException(L.T("TUekZd872bb4xeKux6fspNDKOLFgEbxXBULUNxBrL3xwvp48"));
                    }
                    if (!transport.TryAdd(key, value))
                    {
                        throw new InvalidDataException(L.T("5QofdXQzo5Qz_jtsXDjoousiw7xA3_mCYh4FZJW9dc6HcUN0"));
                    }
                    suppressed = true;
                }
                else
                {
                    if (!firstPair)
                    {
                        retained.Append('&');
                    }
                    retained.Append(rawPath, pairStart, pairEnd - pairStart);
                    firstPair = false;
                }
                if (pairEnd == querySourceLimit)
                {
                    break;
                }
                pairStart = pairEnd + 1;
            }
            // eh names the header that carries early data and is accepted only together with ed.
            if (transport.ContainsKey("eh") && !transport.ContainsKey("ed"))
            {
                throw new InvalidDataException(L.T("HEvfH0N7pRsChXKYWDe4UTCKBYqHDduII0GDT27ZycF9Gw6h"));
            }
            // The path is rebuilt only when a pair was removed, and if no pair remains the '?' is
            // dropped too.
            if (suppressed)
            {
                transport["path"] = rawPath[..query] + (firstPair ? "" : "?" + retained.ToString()) + (fragment >= 0 ? rawPath[fragment..] : "");
            }
        }
        /// <summary>
        /// Turns the transport settings into network-specific option objects on node, using Take so
        /// that each consumed key leaves query. tcp writes nothing unless a headerType of http
        /// switches it to the http network.
        /// </summary>
        private static void Transport(JsonObject node, Dictionary<string, string> query, string network)
        {
            if (network == "tcp")
            {
                string? type = Take(query, "headerType");
                if (type is not null)
                {
                    if (type == "http") network = "http";
                    else if (type != "none") throw new InvalidDataException(L.T("1n9qg7Ba_cfy_b9WnNZE0GPRSGgrP8zWOwLsQi2VSSCk_aT78NQdDvuvghd1Iw53"));
                }
            }
            if (network == "tcp") return;
            // xhttp is accepted only when the node has tls enabled.
            if (network is not ("ws" or "http" or "grpc" or "h2" or "xhttp" or "httpupgrade") || network == "xhttp" && Text(node, "tls") != "true")
            {
                throw new InvalidDataException(L.T("4L0TmaDQXom57N9zVCGEXdvrl9OP7rie0quGF6r_L8yM9o6bMujouP1WPSuNRaAv"));
            }
            // httpupgrade is written as ws, with a v2ray-http-upgrade flag inside ws-opts.
            node["network"] = network == "httpupgrade" ? "ws" : network;
            if (network is "ws" or "httpupgrade")
            {
                // path defaults to "/". ed sets max-early-data and a default header name, which an
                // eh value then replaces.
                var options = new JsonObject { ["path"] = Take(query, "path") ?? "/" };
                string? websocketHost = Take(query, "host");
                if (websocketHost is not null) options["headers"] = new JsonObject { ["Host"] = websocketHost };
                if (network == "httpupgrade") options["v2ray-http-upgrade"] = true;
                string? maxEarlyData = Take(query, "ed");
                if (maxEarlyData is not null)
                {
                    options["max-early-data"] = Integer(maxEarlyData, "ed", 0, int.MaxValue);
                    options["early-data-header-name"] = "Sec-WebSocket-Protocol";
                }
                string? earlyDataHeader = Take(query, "eh");
                if (earlyDataHeader is not null) options["early-data-header-name"] = earlyDataHeader;
                node["ws-opts"] = options;
            }
            else if (network == "grpc")
            {
                node["grpc-opts"] = new JsonObject { ["grpc-service-name"] = Take(query, "serviceName") ?? "" };
            }
            else if (network == "http")
            {
                // For http, path and host are comma lists with empty host entries dropped, and
                // method defaults to GET; h2 takes a host list and a single path.
                node["http-opts"] = new JsonObject
                {
                    ["path"] = Strings((Take(query, "path") ?? "/").Split(',')),
                    ["method"] = Take(query, "method") ?? "GET",
                    ["headers"] = new JsonObject { ["Host"] = Strings((Take(query, "host") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) }
                };
            }
            else if (network == "h2")
            {
                node["h2-opts"] = new JsonObject
                {
                    ["host"] = Strings((Take(query, "host") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)),
                    ["path"] = Take(query, "path") ?? "/"
                };
            }
            else
            {
                // Of the accepted networks only xhttp reaches this branch, and XhttpOptions builds
                // it from the same query.
                node["xhttp-opts"] = XhttpOptions(query);
            }
        }

    }
}
