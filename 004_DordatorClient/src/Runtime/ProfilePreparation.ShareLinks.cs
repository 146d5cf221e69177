/*
 * Turns one proxy share link into a JsonObject profile. Mieru, ShadowsocksR and base64 JSON vmess
 * links go to their own parsers. Legacy Shadowsocks links and Hysteria2 links with port lists are
 * rewritten so Uri can parse them. The URI's scheme then becomes a profile type, and common fields
 * and type-specific credentials are filled from the authority and query. Each query parameter has
 * to be taken along the way, because any parameter still left in the dictionary at the end rejects
 * the whole link.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
namespace Dordator.Client.Runtime;
public static partial class ProfilePreparation
{
private static JsonObject ParseShareLinkCore(string input, Action<string> warning)
{
// Both the character count and the UTF-8 byte count are capped, because a string under the
// character limit can still exceed it in bytes when it holds non-ASCII text.
if (string.IsNullOrWhiteSpace(input) || input.Length > 16777216 || Encoding.UTF8.GetByteCount(input) > 16777216)
throw new InvalidDataException(L.T("节点链接无效"));
var value = input.Trim();
if (value.StartsWith(UriScheme.Mieru, StringComparison.OrdinalIgnoreCase))
{
// The mieru parser keeps running totals by reference; a single link starts them at zero, and only
// the first profile it returns is used.
var totalLength = 0L; var capped = false;
return ParseMieru(value, warning, true, ref totalLength, ref capped)[0];
}
if (value.StartsWith(UriScheme.ShadowsocksR, StringComparison.OrdinalIgnoreCase)) return ParseSsr(value, warning);
if (value.StartsWith(UriScheme.Vmess, StringComparison.OrdinalIgnoreCase))
{
// This skips the first eight characters of the link. If the rest does not decode to text starting
// with a brace, the link falls through to ordinary URI parsing below.
var json = TryBase64(value[8..]);
if (json != null && json.TrimStart().StartsWith('{')) return ParseVmessJson(json);
}
if (value.StartsWith(UriScheme.ShadowsocksLegacy, StringComparison.OrdinalIgnoreCase)) value = NormalizeShadowsocks(value);
string? hopping = null;
// For a link like pw@h:443,1000-2000 this leaves only port 443 in the URI and moves the full list
// into hopping.
if (value.StartsWith(UriScheme.Hysteria2, StringComparison.OrdinalIgnoreCase) || value.StartsWith(UriScheme.Hysteria2Legacy, StringComparison.OrdinalIgnoreCase))
value = NormalizeHysteria2Ports(value, out hopping);
if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
throw new InvalidDataException(L.T("节点链接无效"));
var secureSocks = uri.Scheme.Equals(UriScheme.Socks5Tls, StringComparison.OrdinalIgnoreCase);
var secureHttp = uri.Scheme.Equals(UriScheme.Https, StringComparison.OrdinalIgnoreCase);
// Any other scheme passes through unchanged as its own type name, so the check below decides
// whether it is supported.
var type = uri.Scheme.ToLowerInvariant() switch { UriScheme.Hy2 => ProfileType.Hysteria2, UriScheme.Https => ProfileType.Http, UriScheme.Socks or UriScheme.Socks5h or UriScheme.Socks5Tls => ProfileType.Socks, var x => x };
if (type is not (ProfileType.Vless or ProfileType.Vmess or ProfileType.Trojan or ProfileType.AnyTls or ProfileType.Socks or ProfileType.Hysteria2 or ProfileType.WireGuard or ProfileType.Http or ProfileType.Tuic or ProfileType.Shadowsocks or ProfileType.Hysteria or ProfileType.Ssh))
throw new InvalidDataException(L.T("不支持的节点类型"));
// Only Hysteria2 defaults to 443 when no port is given. Http and Ssh are also refused unless
// ImportActivationParser.HasExplicitPort accepts the URI, so a scheme default port never reaches
// them.
var port = uri.Port == -1 && type == ProfileType.Hysteria2 ? 443 : uri.Port;
if (uri.Host.Length == 0 || port is < 1 or > 65535 || ((type == ProfileType.Http || type == ProfileType.Ssh) && !ImportActivationParser.HasExplicitPort(uri)))
throw new InvalidDataException(L.T("节点端口无效"));
// Paths are refused, so every setting must come from the authority, the query or the fragment.
if (uri.AbsolutePath is not ("" or "/")) throw new InvalidDataException(L.T("节点链接不能包含路径"));
var query = Query(uri.Query); ValidateQuery(type, query);
// The unescaped fragment becomes the profile name, and the host is used when it is empty.
var displayName = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
if (displayName.Length == 0) displayName = uri.Host;
// A port list in the authority and an mport parameter cannot both set hopping ports.
if (hopping != null && query.ContainsKey("mport"))
throw new InvalidDataException(L.T("端口跳跃参数不能同时出现"));
// Socks5Tls and Https imply TLS, so an explicit security=none contradicts the scheme.
if ((secureSocks || secureHttp) && query.GetValueOrDefault("security") == UriScheme.None)
throw new InvalidDataException(L.T("TLS 节点需要 TLS、Reality 或 H3 安全设置"));
var profile = new JsonObject
{
["name"] = displayName,
["type"] = type,
["host"] = uri.Host.Trim('[', ']'),
["port"] = port,
};
if (hopping != null) profile["mport"] = hopping;
if (secureSocks || secureHttp) profile["tls"] = true;
// Some cases below split the raw uri.UserInfo at a colon before unescaping. That way a
// percent-encoded colon stays inside a value instead of acting as a separator.
var userInfo = Uri.UnescapeDataString(uri.UserInfo);
switch (type)
{
case ProfileType.WireGuard:
if (uri.UserInfo.Contains(':')) throw new InvalidDataException(L.T("代理链接不能包含明文密码"));
profile[UriScheme.PrivateKey] = userInfo;
Copy(query, profile, UriScheme.PublicKeyAlias, UriScheme.PublicKey); Copy(query, profile, UriScheme.PublicKey, UriScheme.PublicKey);
Copy(query, profile, UriScheme.PskAlias, UriScheme.Psk); Copy(query, profile, UriScheme.Psk, UriScheme.Psk);
var address = Take(query, UriScheme.Address);
if (address != null)
{
var items = address.Split(',').Select(x => x.Trim()).ToArray();
if (items.Any(x => x.Length == 0) || items.Count(x => x.Contains(':')) > 1 || items.Count(x => !x.Contains(':')) > 1)
throw new InvalidDataException(L.T("Proxy Protocol 链路设置无效"));
foreach (var item in items) profile[item.Contains(':') ? UriScheme.Ipv6 : UriScheme.Ip] = item;
}
var mtu = Take(query, UriScheme.Mtu);
if (mtu != null)
{
// Only a sign and digits are accepted here; no range is checked.
if (mtu.Contains('\0') || !long.TryParse(mtu, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var mtuValue))
throw new InvalidDataException(L.T("端口复用参数无效"));
profile[UriScheme.Mtu] = mtuValue;
}
var reserved = Take(query, UriScheme.Reserved);
if (reserved == null) break;
var reservedParts = reserved.Split(',');
var reservedArray = new JsonArray();
// Exactly three comma-separated values are required, and each must fit a byte. "1,2,3" becomes
// [1,2,3], while "-1" or "256" fails the byte parse.
if (reservedParts.Length != 3) throw new InvalidDataException(L.T("SOCKS5 地址参数无效"));
foreach (var raw in reservedParts)
{
if (raw.Contains('\0') || !byte.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var byteValue)) throw new InvalidDataException(L.T("SOCKS5 地址参数无效"));
reservedArray.Add((int)byteValue);
}
profile[UriScheme.Reserved] = reservedArray;
break;
case ProfileType.Socks or ProfileType.Http or ProfileType.Ssh:
var split = uri.UserInfo.IndexOf(':');
var first = Uri.UnescapeDataString(split < 0 ? uri.UserInfo : uri.UserInfo[..split]);
var second = split < 0 ? string.Empty : Uri.UnescapeDataString(uri.UserInfo[(split + 1)..]);
if (first.Length > 0) profile["proxyUsername"] = first;
if (second.Length > 0) profile["proxyPassword"] = second;
// When there is no colon, the whole user part is tried as base64 of user:pass. A successful decode
// replaces the fields set just above.
if (type != ProfileType.Ssh && split < 0)
{
var decoded = TryBase64(first);
var separator = decoded?.IndexOf(':') ?? -1;
if (decoded != null && separator >= 0)
{
profile["proxyUsername"] = decoded[..separator];
profile["proxyPassword"] = decoded[(separator + 1)..];
}
}
break;
case ProfileType.Shadowsocks:
var separator2 = userInfo.IndexOf(':');
// The cipher and the password must both be non-empty, so the colon can be neither first nor last.
if (separator2 < 1 || separator2 == userInfo.Length - 1)
throw new InvalidDataException(L.T("VLESS 链接缺少用户标识"));
profile[UriScheme.Cipher] = userInfo[..separator2];
profile["proxyPassword"] = userInfo[(separator2 + 1)..];
profile["proxyProtocolUdp"] = true;
var plugin = Take(query, "plugin");
if (plugin != null) ParsePlugin(profile, plugin);
var encryption = Take(query, "encryption");
if (encryption != null) profile["proxyUdpNormal"] = Boolean(encryption, "encryption");
break;
case ProfileType.Vless or ProfileType.Vmess:
// The user part of a VLESS or VMess link must parse as a GUID.
if (!Guid.TryParse(userInfo, out _))
throw new InvalidDataException(L.T("TUIC 链接认证标识无效"));
profile[UriScheme.Uuid] = userInfo;
profile["proxyProtocolUdp"] = true;
if (type == ProfileType.Vmess)
{
// VMess always gets alterId 0, and its cipher comes from the encryption parameter, defaulting to
// auto. VLESS keeps encryption under its own key, defaulting to none.
profile[UriScheme.AlterId] = 0;
profile[UriScheme.Cipher] = Take(query, UriScheme.Encryption) ?? UriScheme.Auto;
}
else
{
profile[UriScheme.Encryption] = Take(query, UriScheme.Encryption) ?? UriScheme.None;
var region = Take(query, "proxyRegion");
if (region != null && region.Length > 0) profile["proxyRegion"] = region;
}
var packetEncoding = Take(query, UriScheme.PacketEncoding);
if (packetEncoding == null) break;
// Only xudp, packetaddr or none are accepted; none adds no flag.
if (packetEncoding == UriScheme.Xudp) profile[UriScheme.XudpEnabled] = true;
else if (packetEncoding == UriScheme.PacketAddr) profile[UriScheme.PacketAddr] = true;
else if (packetEncoding != UriScheme.None) throw new InvalidDataException(L.T("备用 QUIC 传输设置无效"));
break;
case ProfileType.Hysteria:
if (uri.UserInfo.Contains(':')) throw new InvalidDataException(L.T("WG 公钥参数格式错误"));
// The key can come from the user part or from the publicKey parameter, but not from both.
if (userInfo.Length > 0 && query.ContainsKey("publicKey")) throw new InvalidDataException(L.T("WG 公钥不能同时出现在认证信息和参数中"));
profile["proxyPublicKey"] = Take(query, "publicKey") ?? userInfo;
foreach (var name in new[] { UriScheme.UpMbps, UriScheme.DownMbps })
{
// A name_v4 variant wins over the plain parameter and gets DefaultIpv4Cidr appended to its value.
var text = Take(query, name + "_v4");
if (text != null) profile[name] = text + ClientSettings.DefaultIpv4Cidr;
else Copy(query, profile, name, name);
}
foreach (var name in new[] { UriScheme.PeerPublicKey, UriScheme.PresharedKey }) Copy(query, profile, name, name);
break;
case ProfileType.Hysteria2 or ProfileType.Trojan:
if (userInfo.Length == 0) throw new InvalidDataException(L.T("HY2 节点缺少认证信息"));
profile["proxyPassword"] = userInfo;
break;
case ProfileType.AnyTls:
var passwordSplit = uri.UserInfo.IndexOf(':');
// The password is the part after the first colon when a colon is present, and otherwise the whole
// user part.
var password = Uri.UnescapeDataString(passwordSplit < 0 ? uri.UserInfo : uri.UserInfo[(passwordSplit + 1)..]);
if (password.Length == 0) throw new InvalidDataException(L.T("HY2 节点缺少认证信息"));
profile["proxyPassword"] = password; profile["proxyProtocolUdp"] = true;
break;
case ProfileType.Tuic:
var separator3 = userInfo.IndexOf(':');
// Without a colon the user part is a token. With a colon the part before it must be a GUID and the
// rest is the password.
if (separator3 < 0) profile[UriScheme.Token] = userInfo;
else
{
if (!Guid.TryParse(userInfo[..separator3], out _)) throw new InvalidDataException(L.T("TUIC WebTransport 链接认证标识无效"));
profile[UriScheme.Uuid] = userInfo[..separator3]; profile["proxyPassword"] = userInfo[(separator3 + 1)..];
}
// An empty user part is rejected even though the token branch has already stored it.
if (userInfo.Length == 0) throw new InvalidDataException(L.T("WebTransport 链接缺少认证信息"));
Copy(query, profile, UriScheme.CongestionControlAlias, UriScheme.CongestionControl); Copy(query, profile, UriScheme.UdpRelayModeAlias, UriScheme.UdpRelayMode);
foreach (var pair in new[] { (UriScheme.ReduceRttAlias, UriScheme.ReduceRtt), (UriScheme.DisableSniAlias, UriScheme.DisableSni) })
{
var text = Take(query, pair.Item1); if (text != null) profile[pair.Item2] = Boolean(text, pair.Item1);
}
break;
}
var security = Take(query, "security");
if (security != null)
{
// Only tls, reality or none are allowed. Reality also needs its public key parameter, which is
// read further down.
if (security == "tls" || security == UriScheme.Reality) profile["tls"] = true;
else if (security != UriScheme.None) throw new InvalidDataException(L.T("大师链路设置无效"));
if (security == UriScheme.Reality && !query.ContainsKey(UriScheme.RealityPublicKey))
throw new InvalidDataException(L.T("仅端口复用激活未提供用户端口"));
}
// sni falls back to peer, and the key it is stored under depends on the profile type.
var sni = Take(query, UriScheme.Sni) ?? Take(query, UriScheme.Peer);
if (sni != null) profile[type == ProfileType.Vless || type == ProfileType.Vmess ? UriScheme.ServerName : UriScheme.Sni] = sni;
Copy(query, profile, UriScheme.Fp, UriScheme.ClientFingerprint); Copy(query, profile, "pinSHA256", UriScheme.PinnedSha256);
var alpn = Take(query, UriScheme.Alpn);
// ALPN is a comma list; entries are trimmed and empty entries are dropped.
if (alpn != null) profile[UriScheme.Alpn] = Strings(alpn.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
var publicKey = Take(query, UriScheme.RealityPublicKey);
if (publicKey != null)
{
var realityOptions = new JsonObject
{
[UriScheme.PublicKey] = publicKey,
[UriScheme.ShortId] = Take(query, UriScheme.Sid) ?? string.Empty,
};
var verifyReality = Take(query, "verifyMldsa65Reality");
if (verifyReality != null) realityOptions["verifyMldsa65Reality"] = Boolean(verifyReality, "verifyMldsa65Reality");
profile[UriScheme.RealityOptions] = realityOptions;
}
// All three names map onto one setting, so a later name in this list overrides an earlier one.
foreach (var name in new[] { "insecure", "allowInsecure", UriScheme.SkipCertVerify })
{ var text = Take(query, name); if (text != null) profile[UriScheme.SkipCertVerify] = Boolean(text, name); }
foreach (var name in new[] { "proxyProtocolUdp", UriScheme.TcpFastOpen, UriScheme.MultipathTcp, "proxyUdpNormal" })
{
var text = Take(query, name);
if (text == null) continue;
var flag = Boolean(text, name);
// A query flag overrides the UDP default set above, but Hysteria, Hysteria2 and Tuic refuse to
// turn UDP off.
if (name == "proxyProtocolUdp" && !flag && (type == ProfileType.Hysteria || type == ProfileType.Hysteria2 || type == ProfileType.Tuic))
throw new InvalidDataException(L.T("当前协议不能关闭 UDP"));
profile[name] = flag;
}
foreach (var name in new[] { UriScheme.IpVersion, UriScheme.DialerProxy }) Copy(query, profile, name, name);
if (type == ProfileType.Vless || type == ProfileType.Vmess || type == ProfileType.Trojan)
Transport(profile, query, Take(query, "type") ?? "noquic");
if (type == ProfileType.Hysteria2)
{
foreach (var name in new[] { UriScheme.PresharedKey, UriScheme.ObfsPassword, UriScheme.UpMbps, UriScheme.DownMbps, "mport" }) Copy(query, profile, name, name);
var hopInterval = Take(query, UriScheme.HopInterval);
// The hop interval must be an integer from 1 to int.MaxValue.
if (hopInterval != null) profile[UriScheme.HopInterval] = Integer(hopInterval, UriScheme.HopInterval, 1, int.MaxValue);
}
if (query.Count > 0)
throw new InvalidDataException(L.T("节点URL存在未知参数"));
return profile;
}
private static string NormalizeHysteria2Ports(string input, out string? hopping)
{
// start is the index just past the scheme separator, and end is the first path, query or fragment
// character after it, or the end of the input.
hopping = null; int start = input.IndexOf("://", StringComparison.Ordinal) + 3;
int end = input.IndexOfAny(['/', '?', '#'], start); if (end < 0) end = input.Length;
// at is 0 when there is no user part, so authority is then the whole span.
var auth = input[start..end]; int at = auth.LastIndexOf('@') + 1;
var authority = auth[at..]; int colon = authority.LastIndexOf(':');
// IPv6 literals contain colons before their port.
if (colon < 0 || (authority.StartsWith('[') && (authority.LastIndexOf(']') < 0 || colon < authority.LastIndexOf(']')))) return input;
// portStart is an absolute index into input, so the slice runs from the first port character to
// end.
int portStart = start + at + colon + 1; string list = input[portStart..end];
// A single port needs no rewrite and leaves hopping null.
if (!list.Contains(',') && !list.Contains('-')) return input;
foreach (var item in list.Split(','))
{
// previous resets for each comma item, so only the two ends of one range must be in order.
var parts = item.Split('-'); int previous = 0;
if (parts.Length is < 1 or > 2) throw new InvalidDataException(L.T("HY2 端口参数格式无效"));
foreach (var raw in parts)
{
// Reject Unicode/full-width digits before int.TryParse so accepted UDP
// hop ranges are exactly [1,65535] ASCII ranges in a non-decreasing
// order.
if (raw.Length == 0 || raw.Any(c => !char.IsAsciiDigit(c)) || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535 || port < previous)
throw new InvalidDataException(L.T("HY2 端口参数格式无效"));
previous = port;
}
}
// For pw@h:1000-2000,3000?x, hopping becomes "1000-2000,3000" and the returned link is
// pw@h:1000?x, keeping only the first number in the list.
hopping = list; return input[..portStart] + list[..list.IndexOfAny([',', '-'])] + input[end..];
}
}
