namespace Dordator.Client.UI;

/// <summary>How a detail row is drawn: plainly, subdued (an estimate), or as a caution.</summary>
public enum DetailDisplayMode
{
    Normal,
    Subtle,
    Caution,
}
