/*
 * Immutable withdrawal settings: enabled flag, method names, a long minimum amount and two
 * currency strings.
 */
using System.Text.Json;

namespace Dordator.Client.UI;

public sealed record WithdrawalOptions(
	bool Enabled,
	IReadOnlyList<string> Methods,
	long MinimumAmountCents,
	string Currency,
	string CurrencySymbol
);
