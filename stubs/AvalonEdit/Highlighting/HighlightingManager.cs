// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit.Highlighting), which no registry
// serves here. Definitions load but draw nothing: the stand-in editor is a plain TextBox.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition;

internal sealed class LoadedDefinition : IHighlightingDefinition;

public sealed class HighlightingManager
{
    public static HighlightingManager Instance { get; } = new();

    // The stand-in ships no built-in definitions, so every name is unknown and the text shows plain.
    public IHighlightingDefinition? GetDefinition(string name) => null;
}

// The client names these only in using aliases; with nothing drawn they hold nothing.
public sealed class HighlightingColor;

public sealed class HighlightingFontStyle;

public sealed class HighlightingRule;

public sealed class HighlightingRuleSet;
