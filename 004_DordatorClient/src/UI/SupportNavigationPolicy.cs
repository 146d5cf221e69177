/*
 * Allows a navigation when the address is valid HTTPS; non-main frames may also load the blank
 * document or a ChatwootScheme URI, and null fails.
 */
namespace Dordator.Client.UI;

internal static class SupportNavigationPolicy
{
	internal static bool Allows(string? address, bool mainFrame)
	{
		if (SupportDestination.Https(address) is not null) return true;
		if (mainFrame || address is null) return false;

		if (address.Equals(Contract.BlankDocument, StringComparison.Ordinal)) return true;
		return Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && uri.Scheme == Contract.ChatwootScheme;
	}
}
