/*
 * Immutable recovery status; CanEnd needs Kind Ready and a non-empty Ticket, and ToString omits
 * Message.
 */
namespace Dordator.Client.UI;

public sealed record ProxyRecoveryInfo(
    ProxyRecoveryKind Kind,
    string Message,
    string? Ticket = null,
    string? ArchiveName = null)
{
    public bool CanEnd => Kind == ProxyRecoveryKind.Ready && !string.IsNullOrEmpty(Ticket);

    public override string ToString() => $"{nameof(ProxyRecoveryInfo)} {Kind}";
}
