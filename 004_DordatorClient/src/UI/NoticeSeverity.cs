namespace Dordator.Client.UI;

/// <summary>How a notice about an account change reads: a success, a warning or a failure.</summary>
public enum NoticeSeverity
{
    Success,
    Warning,
    Error,
}
