namespace Dordator.Client.Runtime;

/// <summary>
/// The session or the invitation codes changed while the commission page loaded, so what was read
/// is not shown; the page is loaded again.
/// </summary>
internal sealed class CommissionContextReplacedException()
    : InvalidOperationException("The account changed while the commission page loaded. Refresh and try again.");
