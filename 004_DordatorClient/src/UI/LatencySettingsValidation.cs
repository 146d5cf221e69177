using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class LatencySettingsValidation
{
    /// <summary>The default test address; with it each proxy group is tested at its own address.</summary>
    internal const string ProxyGroupDefaultUrl = ClientSettings.DefaultTestUrl;
    /// <summary>The default of earlier versions, which settings move to the current default.</summary>
    internal const string LegacyTestUrl = "http://www.gstatic.com/generate_204";

    internal static string TestUrl(string? address)
    {
        string target = address?.Trim() ?? "";
        // Only absolute http or https addresses up to 2048 characters, with a host, no user info,
        // and no whitespace, control characters or backslashes are accepted.
        if (target.Length > 2048 || target.Length == 0 || target.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\') ||
            !Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 || string.IsNullOrEmpty(uri.Host))
            throw new InvalidDataException(L.T("dialog.latency.url_invalid"));
        // The trimmed address is returned; invalid input throws InvalidDataException instead of
        // returning a value.
        return target;
    }
}
