namespace Dordator.Client.UI;

/// <summary>How much a detail row matters: an ordinary fact, or a warning.</summary>
public enum DetailSeverity
{
    Normal,
    Warning,
}
