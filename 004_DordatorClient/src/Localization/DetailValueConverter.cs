/*
 * Translates a detail row's value according to its label. Only the listed labels are translated;
 * reset counts are rebuilt from their number.
 */
using System.Globalization;
using Dordator.Client.UI;

namespace Dordator.Client.Localization;

internal static class DetailValueConverter
{
    internal static string Value(DetailItem item) => item.Label switch
    {
        "解绑次数" => Reset(item.Value),
        "设备限制" or "到期" or "踢出" => L.T(item.Value),
        "状态" when item.Value == "正常" => L.T(item.Value),
        _ => item.Value,
    };

    internal static string Reset(string value)
    {
        if (value == "不限次") return L.T(value);
        // "3 次" loses its last two characters and parses as 3. Text with signs, spaces or other
        // characters fails NumberStyles.None and is returned as it is.
        return value.EndsWith(" 次", System.StringComparison.Ordinal)
            && int.TryParse(value[..^2], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int count)
            ? L.F("{0} 次", count)
            : value;
    }
}
