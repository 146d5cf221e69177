namespace Dordator.Client.Runtime;

/// <summary>A fresh connection start that waits for a settings change to commit first.</summary>
internal sealed record FreshConnectionStartDraft(string ProfileId, string? ServerUrl, string? GeoRevision);
