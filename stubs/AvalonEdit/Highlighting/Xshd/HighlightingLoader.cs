// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit.Highlighting.Xshd), which no registry
// serves here.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    // The whole definition is read, so a malformed one fails here; its colours and rules are not
    // kept, since the stand-in editor draws no highlighting.
    public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager manager)
    {
        while (reader.Read()) { }
        return new LoadedDefinition();
    }
}
