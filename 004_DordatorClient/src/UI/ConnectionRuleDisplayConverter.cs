/*
 * Turns a connection row or a bare rule name into a localized display label for one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public sealed class ConnectionRuleDisplayConverter : IValueConverter {
  /// <summary>
  /// A value that is neither a ConnectionItem nor a string is treated as null, so it shows as
  /// unmatched.
  /// </summary>
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    => value is ConnectionItem row ? Label(row) : Label(value as string);

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    => throw new NotSupportedException();

  /// <summary>
  /// The payload follows after two spaces only when both payload and rule are non-blank and the
  /// rule is not MATCH. For example, DOMAIN-SUFFIX with example.com gives "domain suffix
  /// example.com".
  /// </summary>
  internal static string Label(ConnectionItem row) {
    var label = Label(row.Rule);
    return !string.IsNullOrWhiteSpace(row.RulePayload)
      && !string.IsNullOrWhiteSpace(row.Rule)
      && !string.Equals(row.Rule, "MATCH", StringComparison.OrdinalIgnoreCase)
        ? label + "  " + row.RulePayload
        : label;
  }

  /// <summary>
  /// Rule names are matched case-sensitively, and an unknown name is returned as it is.
  /// </summary>
  internal static string Label(string? rule) => rule switch {
    "MATCH" => L.T("direct match"),
    "DOMAIN" => L.T("exact domain"),
    "DOMAIN-SUFFIX" => L.T("domain suffix"),
    "DOMAIN-KEYWORD" => L.T("domain keyword"),
    "DOMAIN-REGEX" => L.T("domain regex"),
    "IP-CIDR" or "IP-CIDR6" => L.T("destination CIDR"),
    "GEOIP" => L.T("GeoIP"),
    "GEOSITE" => L.T("geosite list"),
    "PROCESS-NAME" or "PROCESS-PATH" or "PROCESS-PATH-REGEX" or "PROCESS-PATH-WILDCARD" => L.T("process"),
    "DST-PORT" => L.T("destination port"),
    "SRC-PORT" => L.T("source port"),
    "RULE-SET" or "RULE-SET-INLINE" => L.T("rule set"),
    "NETWORK" => L.T("network"),
    "IN-TYPE" => L.T("local entry"),
    "" or null => "unmatched",
    _ => rule
  };
}
