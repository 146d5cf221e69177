
/*
 * Immutable announcement record with required title and content; Id defaults to an empty string,
 * image and link are optional.
 */
namespace Dordator.Client.UI;

public sealed record AnnouncementItem(string Title, string Content)
{
	public string Id { get; init; } = string.Empty;

	public Uri? ImageUrl { get; init; }

	public Uri? Url { get; init; }
}
