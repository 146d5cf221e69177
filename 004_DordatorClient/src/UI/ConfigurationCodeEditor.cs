/*
 * Holds a configuration draft in an AvalonEdit editor. LoadDraft keeps the text as given but shows
 * an indented copy when it parses as JSON, and DraftText returns the given text until the user
 * changes what is shown. Highlighting follows the text's first non-blank character and the current
 * theme.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace Dordator.Client.UI;

internal sealed class ConfigurationCodeEditor : TextEditor {
  private static IHighlightingDefinition? darkJson;
  private string original = "", displayed = "";

  internal ConfigurationCodeEditor(string name, string text) {
    Name = name;
    FontFamily = new FontFamily("Cascadia Code, Consolas, monospace");
    FontSize = 13;
    ShowLineNumbers = true;
    WordWrap = false;
    MinHeight = 220;
    MaxHeight = 360;
    Padding = new Thickness(10);
    BorderThickness = new Thickness(1);
    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
    VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    Options.IndentationSize = 2;
    Options.ConvertTabsToSpaces = true;
    SetResourceReference(BackgroundProperty, "EditorBackground");
    SetResourceReference(ForegroundProperty, "TextBrush");
    SetResourceReference(BorderBrushProperty, "BorderBrush");
    SetResourceReference(LineNumbersForegroundProperty, "MutedBrush");
    // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared theme object from
    // holding an editor that has left the visual tree.
    Loaded += (_, _) => {
      ClientTheme.Instance.Changed += ThemeChanged;
      UpdateHighlighting();
    };
    Unloaded += (_, _) => ClientTheme.Instance.Changed -= ThemeChanged;
    LoadDraft(text);
  }

  /// <summary>
  /// If the text still equals the formatted copy, the untouched input is returned, so formatting
  /// alone never counts as an edit.
  /// </summary>
  internal string DraftText => Text == displayed ? original : Text;

  internal void LoadDraft(string text) {
    original = text;
    displayed = FormatJson(text);
    Text = displayed;
    UpdateHighlighting();
    // Clearing undo stops the user from undoing back into the previous draft.
    Document.UndoStack.ClearAll();
  }

  internal void ClearPrivateDraft() {
    original = displayed = "";
    Clear();
    Document.UndoStack.ClearAll();
  }

  private void UpdateHighlighting() {
    // Only text whose first non-whitespace character is [ or { gets highlighting. Other text is
    // shown plain.
    var jsonLike = Text.AsSpan().TrimStart() is ['[' or '{', ..];
    SyntaxHighlighting = jsonLike
      ? ClientTheme.Instance.IsDark ? DarkJson() : HighlightingManager.Instance.GetDefinition("JavaScript")
      : null;
  }

  private void ThemeChanged(object? sender, EventArgs args) => UpdateHighlighting();

  /// <summary>
  /// Built once from the XSHD markup in ClientTheme.JsonHighlight and cached in a static field
  /// shared by every editor.
  /// </summary>
  private static IHighlightingDefinition DarkJson() {
    if (darkJson is not null) return darkJson;
    using var textReader = new StringReader(ClientTheme.JsonHighlight);
    using var reader = System.Xml.XmlReader.Create(textReader);
    return darkJson = HighlightingLoader.Load(reader, HighlightingManager.Instance);
  }

  /// <summary>
  /// Re-serialises parsed JSON with indentation. Relaxed escaping leaves non-ASCII characters
  /// unescaped, and text that fails to parse is returned unchanged.
  /// </summary>
  internal static string FormatJson(string text) {
    if (text.AsSpan().TrimStart() is not ['[' or '{', ..])
      return text;
    try {
      using var document = JsonDocument.Parse(text);
      return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
      });
    } catch (JsonException) {
      return text;
    }
  }
}
