namespace Dordator.Client.Runtime;

/// <summary>
/// A view of the geo store for the geo kinds in <paramref name="Ids"/>, taken at the store
/// revision <paramref name="Revision"/>; a check later refuses it once the store moved on.
/// </summary>
internal sealed record GeoCacheScope(string[] Ids, string Revision);
