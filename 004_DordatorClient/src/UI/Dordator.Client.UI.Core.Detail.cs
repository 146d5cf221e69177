/*
 * Immutable row pairing an identifier string with a read-only list of detail items.
 */
namespace Dordator.Client.UI;

public sealed record RecordRow(string Id, IReadOnlyList<DetailItem> Details);
