// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit.TextEditor), which no registry serves
// here. It is WPF's own TextBox: it loads, edits and returns its text. A highlighting definition is
// kept but draws nothing, and line numbers are not drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : TextBox
{
    public static readonly DependencyProperty LineNumbersForegroundProperty = DependencyProperty.Register(
        "LineNumbersForeground", typeof(Brush), typeof(TextEditor), new FrameworkPropertyMetadata(Brushes.Gray));

    public TextEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        Document = new TextDocument(this);
    }

    public TextDocument Document { get; }

    public TextEditorOptions Options { get; } = new();

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public bool ShowLineNumbers { get; set; }

    public bool WordWrap
    {
        get => TextWrapping != TextWrapping.NoWrap;
        set => TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // With ConvertTabsToSpaces, Tab inserts spaces up to the next indentation stop.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && Options.ConvertTabsToSpaces && !IsReadOnly)
        {
            var size = Math.Max(1, Options.IndentationSize);
            var column = SelectionStart - (Text.AsSpan(0, SelectionStart).LastIndexOf('\n') + 1);
            SelectedText = new string(' ', size - column % size);
            CaretIndex = SelectionStart + SelectionLength;
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
