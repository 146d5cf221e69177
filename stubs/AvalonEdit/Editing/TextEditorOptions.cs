// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit.Editing), which no registry serves
// here. The client names this namespace and reaches the options only through TextEditor.Options.
namespace ICSharpCode.AvalonEdit.Editing;

public sealed class TextEditorOptions
{
    public int IndentationSize { get; set; } = 4;

    public bool ConvertTabsToSpaces { get; set; }
}
