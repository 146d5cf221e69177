using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Dordator.Client.UI;

/// <summary>
/// The client's light or dark theme, which follows the Windows app colour setting, and the keys of
/// the brushes and styles that the application's resources define.
/// </summary>
internal sealed class ClientTheme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    internal const string Error = "DangerText";
    internal const string ErrorText = "ErrorText";
    internal const string Accent = "AccentBrush";
    internal const string AccentButton = "PrimaryButton";
    internal const string Subtle = "MutedTextBrush";
    internal const string FieldLabel = "FieldLabel";
    internal const string Section = "ClientCard";
    internal const string RuleList = "RuleList";
    internal const string RuleListItem = "RuleListItem";

    /// <summary>The dark highlighting of JSON in the configuration editor (an XSHD definition).</summary>
    internal const string JsonHighlight = """
        <SyntaxDefinition name="JSON (dark)" xmlns="http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008">
          <Color name="String" foreground="#CE9178" />
          <Color name="Number" foreground="#B5CEA8" />
          <Color name="Keyword" foreground="#569CD6" />
          <RuleSet>
            <Span color="String" multiline="false">
              <Begin>"</Begin>
              <End>"</End>
              <RuleSet><Span begin="\\" end="." /></RuleSet>
            </Span>
            <Keywords color="Keyword"><Word>true</Word><Word>false</Word><Word>null</Word></Keywords>
            <Rule color="Number">-?\b\d+(\.\d+)?([eE][+-]?\d+)?\b</Rule>
          </RuleSet>
        </SyntaxDefinition>
        """;

    internal static ClientTheme Instance { get; } = new();

    private ClientTheme()
    {
        IsDark = ReadDark();
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (Mode != SystemMode || e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color)) return;
            var dark = ReadDark();
            if (dark == IsDark) return;
            IsDark = dark;
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    internal event EventHandler? Changed;

    internal bool IsDark { get; private set; }

    internal const string SystemMode = "system";
    internal const string LightMode = "light";
    internal const string DarkMode = "dark";

    /// <summary>The chosen theme: the Windows setting (system), light or dark.</summary>
    internal string Mode { get; private set; } = SystemMode;

    /// <summary>Applies a theme choice; false for a value that is not one of the three modes.</summary>
    internal bool SetMode(string mode)
    {
        if (mode is not (SystemMode or LightMode or DarkMode)) return false;
        Mode = mode;
        var dark = mode == SystemMode ? ReadDark() : mode == DarkMode;
        if (dark == IsDark) return true;
        IsDark = dark;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The application's brush under the key, or the fallback where it has none.</summary>
    internal static Brush Brush(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;

    private static bool ReadDark()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }
}

/// <summary>Resource keys of the message dialog.</summary>
internal static class ThemeKeys
{
    internal const string Teal700 = "AccentBrush";
    internal const string DestructiveText = "DangerText";
    internal const string DestructiveBackground = "DangerBackground";
    internal const string TintBackground = "TintBackground";
    internal const string TextBody = "TextBrush";
    internal const string PrimaryButtonStyle = "PrimaryButton";
}

/// <summary>Resource keys of the colours the tray menu takes in dark mode.</summary>
internal static class ThemeResourceKeys
{
    internal const string Surface = "SurfaceBrush";
    internal const string InkBrush = "TextBrush";
    internal const string MutedBrush = "MutedTextBrush";
    internal const string LineBrush = "BorderBrush";
    internal const string AccentBrush = "AccentBrush";
    internal const string HighlightSurface = "TintBackground";
}

internal static class ThemeResources
{
    internal const string CaptionTextBlockStyle = "FormHelpText";
    internal const string WindowBackgroundBrush = "WindowBackground";
}

internal static class ThemeTokens
{
    internal const string Muted = "MutedTextBrush";
    internal const string Accent = "AccentBrush";
}

internal static class Theme
{
    internal const string WarningBrush = "WarningBrush";
}

internal static class ClientToken
{
    internal const string BackgroundPrimary = "WindowBackground";
    internal const string ForegroundSecondary = "MutedTextBrush";
    internal const string ContentSurface = "ClientCard";
    internal const string ButtonDanger = "DangerButton";
}

/// <summary>Keys of the progress styles, named by their members.</summary>
internal enum ClientProgressStyle
{
    ProxyRecoveryIndicator,
}

/// <summary>The font family of the tray menu: the system's menu font.</summary>
internal static class ClientTypography
{
    internal static string Resolve() => System.Drawing.SystemFonts.MenuFont?.Name ?? "Segoe UI";
}
