namespace Dordator.Client.UI;

/// <summary>
/// A plan's description comes as the same HTML or plain text as an announcement; each non-blank
/// line of its visible text is one line of the plan card.
/// </summary>
internal static class PlanDescriptionContent
{
    internal static IReadOnlyList<string> Lines(string? description) =>
        AnnouncementContent.Parse(description).Text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
}
