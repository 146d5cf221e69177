/*
 * Holds the UI language and turns Chinese source strings into text in that language. Initialize
 * reads a saved tag from language.txt, and SetLanguage writes one back. Both go through
 * ApplyLanguage, which sets the thread cultures and window languages. When the language actually
 * changes, it also bumps the binding revision and raises LanguageChanged. T finds each string by a
 * hash key across several resource sets and caches the result per language. Bindings from
 * CreateBinding re-run their converter whenever the revision changes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Security.Cryptography;
using Dordator.Client.Storage;

namespace Dordator.Client.Localization;

public static partial class L
{
    private static string preferencesPath = null!;

    /// <summary>
    /// Searched in this order for each key; the first set that has it wins.
    /// </summary>
    private static readonly ResourceManager[] resources = new[]
    {
        "Dordator.Client.Resources.Strings",
        "Dordator.Client.Resources.Strings.Auth",
        "Dordator.Client.Resources.Strings.Protocol",
        "Dordator.Client.Resources.Strings.Shortcuts",
        "Dordator.Client.Resources.Strings.Support",
        "Dordator.Client.Resources.Strings.Tray",
        "Dordator.Client.Resources.Strings.Updater",
    }.Select(name => new ResourceManager(name, typeof(L).Assembly)).ToArray();
    /// <summary>
    /// Entries are never removed, and a key found in no set caches the source text itself.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Language, string Source), string> translated = new();
    private static bool initialized;
    private static string currentLanguage = "zh-CN";
    internal static LanguageBindingSource BindingSource { get; } = new();

    public static event EventHandler? LanguageChanged;
    public static string CurrentLanguage => currentLanguage;

    public static IReadOnlyList<(string Tag, string Name)> Languages { get; } =
    [
        ("zh-CN", "简体中文"), ("en-US", "English"), ("ja-JP", "日本語"),
        ("zh-Hant-TW", "繁體中文(台灣)"), ("zh-Hant-HK", "繁體中文(香港)")
    ];

    /// <summary>
    /// Before Initialize this is the OS UI culture name as it stands. Afterwards the five tags map
    /// to shorter names, with anything else reported as zh-CN.
    /// </summary>
    public static string BackendCultureName => initialized ? currentLanguage switch
    {
        "en-US" => "en-US", "ja-JP" => "ja",
        "zh-Hant-TW" => "zh-TW", "zh-Hant-HK" => "zh-HK",
        _ => "zh-CN",
    } : CultureInfo.CurrentUICulture.Name;

    public static string NormalizeLanguage(string? language)
    {
        // For example, "zh_TW" gives zh-Hant-TW, "zh-Hant-MO" ends in "mo" and gives zh-Hant-HK,
        // and "fr-FR" gives zh-CN. An empty string splits to [""] and also ends as zh-CN.
        string[] parts = language?.Trim().Replace('_', '-').ToLowerInvariant().Split('-') ?? [];
        if (parts.Length == 0) return "zh-CN";
        string primary = parts[0];
        if (parts.Length > 1 && primary == "zh" && parts[^1] is "tw" or "hk" or "mo")
            return parts[^1] == "tw" ? "zh-Hant-TW" : "zh-Hant-HK";
        return primary switch { "en" => "en-US", "ja" => "ja-JP", _ => "zh-CN" };
    }

    public static void Initialize(string? userDirectory = null)
    {
        // The flag is set before any work, so a call that fails partway is not repeated.
        if (initialized) return;
        initialized = true;
        preferencesPath = Path.Combine(userDirectory ?? DesktopDataDirectory.Current, "language.txt");
        string startup = CultureInfo.CurrentUICulture.Name;
        try { if (File.Exists(preferencesPath)) startup = File.ReadAllText(preferencesPath, Encoding.UTF8).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        ApplyLanguage(NormalizeLanguage(startup));
        // Windows loaded later get the current language here, since ApplyLanguage only reaches
        // windows already open.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ((Window)sender).Language = XmlLanguage.GetLanguage(currentLanguage)));
    }

    public static bool SetLanguage(string language)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Window and binding updates must run on the UI thread; the result comes back through
        // Invoke.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => SetLanguage(language));
        if (!initialized) Initialize();

        ApplyLanguage(NormalizeLanguage(language));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);
            // Saves the normalized tag, without a BOM. False means only that the file could not be
            // written; the language is applied either way.
            File.WriteAllText(preferencesPath, currentLanguage, new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void ApplyLanguage(string language)
    {
        // Cultures and windows are set even without a change, which is what Initialize's first
        // call relies on. Notifications fire only on a real change.
        bool changed = currentLanguage != language;
        currentLanguage = language;
        CultureInfo culture = CultureInfo.GetCultureInfo(language);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        if (Application.Current is { } app)
            foreach (Window window in app.Windows) window.Language = XmlLanguage.GetLanguage(language);
        if (!changed) return;
        BindingSource.Changed();
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string T(string source) => InLanguage(source, currentLanguage);

    internal static string InLanguage(string source, string language)
    {
        // zh-CN is the source language, so it and empty text skip the lookup.
        if (string.IsNullOrEmpty(source) || language == "zh-CN") return source;
        return translated.GetOrAdd((language, source), static item =>
        {
            string key = ResourceKey(item.Source);
            var culture = CultureInfo.GetCultureInfo(item.Language);
            foreach (var manager in resources)
                if (manager.GetString(key, culture) is { } text) return text;
            return item.Source;
        });
    }

    /// <summary>
    /// Formatting happens after translation. A translated template with a placeholder index beyond
    /// the arguments throws FormatException.
    /// </summary>
    public static string F(string source, params object?[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, T(source), arguments);

    /// <summary>
    /// The key is "m" followed by the first 16 lowercase hex digits of the SHA-256 of the UTF-8
    /// text. It is always 17 characters and never starts with a digit.
    /// </summary>
    internal static string ResourceKey(string source) =>
        "m" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];

    public static void Bind(this DependencyObject target, DependencyProperty property,
        string source, params object?[] arguments) =>
        BindingOperations.SetBinding(target, property, CreateBinding(source, arguments));

    public static TControl WithText<TControl>(this TControl control, DependencyProperty property,
        string source, params object?[] arguments) where TControl : DependencyObject
    {
        Bind(control, property, source, arguments);
        return control;
    }

    /// <summary>
    /// The binding watches only Revision, while the text travels in ConverterParameter. Each
    /// revision bump therefore makes the converter translate again.
    /// </summary>
    internal static Binding CreateBinding(string source, object?[]? arguments = null) =>
        new(nameof(LanguageBindingSource.Revision))
        {
            Source = BindingSource,
            Mode = BindingMode.OneWay,
            ConverterCulture = CultureInfo.InvariantCulture,
            Converter = TextConverter.Instance,
            ConverterParameter = new Label(source, arguments),
        };

    internal sealed class LanguageBindingSource : System.ComponentModel.INotifyPropertyChanged
    {
        public int Revision { get; private set; }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        internal void Changed()
        {
            Revision++;
            PropertyChanged?.Invoke(this, new(nameof(Revision)));
        }
    }

    private sealed record Label(string Source, object?[]? Arguments);

    private sealed class TextConverter : IValueConverter
    {
        internal static TextConverter Instance { get; } = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var label = (Label)parameter;
            // The arguments were captured when the binding was created and are not read again;
            // only the template is re-translated.
            return label.Arguments is { Length: > 0 }
                ? F(label.Source, label.Arguments)
                : T(label.Source);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
