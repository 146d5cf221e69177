/*
 * Holds an editable node's text; ToString reveals only the type name.
 */
namespace Dordator.Client.UI;

public sealed record EditableNodeItem(string Id, string Name, string Protocol, string Content)
{
    public override string ToString() => nameof(EditableNodeItem);
}
