// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit.Document), which no registry serves
// here. The document is the editor's TextBox; its undo stack is the TextBox's own.
using System.Windows.Controls.Primitives;

namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
    internal TextDocument(TextBoxBase owner) => UndoStack = new UndoStack(owner);

    public UndoStack UndoStack { get; }
}

public sealed class UndoStack
{
    private readonly TextBoxBase owner;

    internal UndoStack(TextBoxBase owner) => this.owner = owner;

    // Switching a TextBox's undo off drops its history; it is switched back on at once.
    public void ClearAll()
    {
        owner.IsUndoEnabled = false;
        owner.IsUndoEnabled = true;
    }
}
