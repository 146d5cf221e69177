/*
 * Gathers what the settings screens show about the client's environment: version strings read from
 * assembly attributes, and the local addresses other devices can use to reach the shared proxy
 * port. ReadLocalAddresses takes a snapshot of adapters that are up, of a LAN type and not
 * tunnel-like, and marks it incomplete instead of throwing when the system refuses a read.
 * Addresses then turns a snapshot plus a port into sorted, de-duplicated endpoints.
 * ClientEnvironmentViewSources holds the delegates the views use to get a snapshot and an
 * assembly.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Dordator.Client.UI;

/// <summary>
/// Each field is either a trimmed attribute value or the localized missing-version text chosen by
/// VersionText.
/// </summary>
internal sealed record ClientVersionInfo(string Version, string Build, string BundledCore);

internal readonly record struct LocalAddressCandidate(IPAddress Address, DuplicateAddressDetectionState State);

internal readonly record struct LocalNetworkAdapter(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    IReadOnlyList<LocalAddressCandidate> Addresses);

/// <summary>
/// Incomplete is set when the adapter list or any single adapter could not be read; Adapters then
/// holds only what was read.
/// </summary>
internal readonly record struct LocalAddressInventory(IReadOnlyList<LocalNetworkAdapter> Adapters, bool Incomplete);

/// <summary>
/// Address is the bare IP text, Endpoint adds the port with IPv6 in brackets, and InterfaceName
/// joins every adapter carrying that address.
/// </summary>
internal readonly record struct LocalProxyAddress(string Address, string InterfaceName, string Endpoint);

internal static class ClientEnvironmentPresentation
{
    internal const string NoAddresses = "当前没有可用的局域网地址，请连接 Wi-Fi 或有线网络。";
    internal const string ReadFailure = "局域网地址暂时无法完整读取，重新打开设置后重试。";
    internal const string LanHelp = "其他设备填写此电脑的局域网地址和共用端口，不能填写 127.0.0.1。需先允许局域网访问并连接代理；多个地址中请选择与其他设备处于同一网络的地址。";

    /// <summary>
    /// The informational version drops any '+' suffix, so 1.4.2+a1b2c becomes 1.4.2, and falls back
    /// to the assembly version when that attribute is absent.
    /// </summary>
    internal static ClientVersionInfo Versions(Assembly assembly)
        => new(
            VersionText(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion?.Split('+')[0] ?? assembly.GetName().Version?.ToString()),
            VersionText(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version),
            VersionText(assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(item => item.Key == "MihomoCoreVersion")?.Value));

    /// <summary>
    /// Null, blank, over-160-character or control-character values give the localized missing text;
    /// anything else comes back trimmed.
    /// </summary>
    private static string VersionText(string? value, string missing = "尚未读取版本")
        => string.IsNullOrWhiteSpace(value) || value.Length > 160 || value.Any(char.IsControl)
            ? Dordator.Client.Localization.L.T(missing)
            : value.Trim();

    /// <summary>
    /// Each adapter has its own try, so one that fails only marks the result incomplete while the
    /// rest are kept; the outer try covers enumeration itself failing. Only the three listed
    /// exception types are absorbed, others propagate.
    /// </summary>
    internal static LocalAddressInventory ReadLocalAddresses()
    {
        var adapters = new List<LocalNetworkAdapter>();
        var incomplete = false;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || !IsLanType(adapter.NetworkInterfaceType)
                        || IsTunnel(adapter.Name, adapter.Description)) continue;
                    var addresses = adapter.GetIPProperties().UnicastAddresses
                        .Select(a => new LocalAddressCandidate(a.Address, a.DuplicateAddressDetectionState))
                        .ToArray();
                    adapters.Add(new LocalNetworkAdapter(
                        adapter.Name, adapter.Description, adapter.NetworkInterfaceType,
                        adapter.OperationalStatus, addresses));
                }
                catch (Exception ex) when (ex is NetworkInformationException
                    or PlatformNotSupportedException or System.Security.SecurityException)
                {
                    incomplete = true;
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException
            or PlatformNotSupportedException or System.Security.SecurityException)
        {
            incomplete = true;
        }
        return new LocalAddressInventory(adapters, incomplete);
    }

    /// <summary>
    /// A port outside 1–65535 gives an empty array. The adapter filter runs again here, so
    /// inventories from any source follow the same rule.
    /// </summary>
    internal static LocalProxyAddress[] Addresses(LocalAddressInventory inventory, int mixedPort)
    {
        if (mixedPort is < 1 or > 65535) return [];
        return inventory.Adapters
            .Where(a => a.Status == OperationalStatus.Up && IsLanType(a.Type) && !IsTunnel(a.Name, a.Description))
            .SelectMany(a => a.Addresses
                .Where(v => v.State == DuplicateAddressDetectionState.Preferred && IsLanAddress(v.Address))
                .Select(v => (Endpoint: v.Address.ToString(), Interface: InterfaceLabel(a.Name))))
            .GroupBy(a => a.Endpoint, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new LocalProxyAddress(g.Key,
                string.Join("、", g.Select(a => a.Interface).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
                (g.Key.Contains(':') ? "[" + g.Key + "]" : g.Key) + ":" + mixedPort.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .ToArray();
    }

    private static bool IsLanType(NetworkInterfaceType type)
        => type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.GigabitEthernet;

    /// <summary>
    /// Joins name and description and reports a tunnel when any embedded marker occurs anywhere in
    /// it, ignoring case. The last two markers match only as a whole token after splitting on
    /// spaces, hyphens, underscores, dots and brackets, so they do not hit inside longer words.
    /// </summary>
    private static bool IsTunnel(string name, string description)
    {
        var text = name + " " + description;
        if (new[]
            {
                Dordator.Client.Diagnostics.LogText.Embedded("OcudDgcuKBQ..."),
                Dordator.Client.Diagnostics.LogText.Embedded("OOYelR8OEB0..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PghaEgZhMg8..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PekQHQ5kAxw..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PxwAQRcvGRs..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PAEUVQ50NBE..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PCpDCCAtelY..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PBhoHBosPlU..."),
                Dordator.Client.Diagnostics.LogText.Embedded("PshceVt7O1w=")
            }.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase))) return true;
        return text.Split(new[] { ' ', '-', '_', '.', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(token => token.Equals(
                Dordator.Client.Diagnostics.LogText.Embedded("NRttR1p5mm0..."),
                StringComparison.OrdinalIgnoreCase)
                || token.Equals(
                    Dordator.Client.Diagnostics.LogText.Embedded("Lk4id30PQ0U..."),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// IPv6 passes when the first byte's top three bits are 001 (2000::/3) or top seven are 1111110
    /// (fc00::/7, first byte 0xfc or 0xfd); fe80:: and ::1 fail both. IPv4 needs first byte 1–223,
    /// not loopback, not 169.254.x.x, not 198.18–198.19.x.x.
    /// </summary>
    private static bool IsLanAddress(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return (bytes[0] & 0b1110_0000) == 0b0010_0000 || (bytes[0] & 0b1111_1110) == 0b1111_1100;
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || IPAddress.IsLoopback(address)) return false;
        return bytes[0] is > 0 and < 224 && !(bytes[0] == 169 && bytes[1] == 254)
            && (bytes[0] != 198 || bytes[1] is < 18 or > 19);
    }

    /// <summary>
    /// Strips control characters, keeps at most 256 and trims; an empty result gets a localized
    /// fallback label.
    /// </summary>
    private static string InterfaceLabel(string value)
    {
        var label = new string(value.Where(c => !char.IsControl(c)).Take(256).ToArray()).Trim();
        return label.Length == 0 ? Dordator.Client.Localization.L.T(Dordator.Client.Diagnostics.LogText.Embedded("OxoWXhh9Hws=")) : label;
    }
}

/// <summary>
/// The parameterless view constructors call these, so reassigning them changes where later-created
/// views read from.
/// </summary>
internal static class ClientEnvironmentViewSources
{
    internal static Func<LocalAddressInventory> Addresses { get; set; } = ClientEnvironmentPresentation.ReadLocalAddresses;
    internal static Func<Assembly> VersionAssembly { get; set; } = () => typeof(ClientVersionView).Assembly;
}
