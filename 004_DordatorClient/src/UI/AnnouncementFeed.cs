/*
 * Turns configuration JSON and account-service bulletin rows into AnnouncementItem values and
 * merges them into one list. Merge puts the client alert first, then each bulletin that doesn't
 * repeat an earlier entry's visible fields. It prefixes Ids by source so the two sources can't
 * collide.
 */
namespace Dordator.Client.UI;

// Immutable client notice, advertisement, and account-service bulletin collection.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

public static class AnnouncementFeed
{
    public static AnnouncementItem? ClientAlert(JsonElement? configuration)
    {
        // A missing or non-object level, or a "managed" value other than JSON true (false, or the
        // string "true"), yields null rather than an error.
        if (configuration is not { } value ||
            value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("alert", out var item) ||
            item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("managed", out var managed) ||
            managed.ValueKind != JsonValueKind.True)
        {
            return null;
        }
        var id = Text(item, "id");
        var message = Text(item, "message");
        // Both id and message must be non-empty strings; a missing title falls back to the
        // localized advertisement label.
        return id is { Length: > 0 } && message is { Length: > 0 }
            ? new AnnouncementItem(Text(item, "title") ?? Localization.L.T("client.advertisement")!, message)
            {
                Id = id,
                ImageUrl = AnnouncementContent.SafeUrl(Text(item, "image_url")),
                Url = AnnouncementContent.SafeUrl(Text(item, "url"))
            }
            : null;
    }

    /// <summary>
    /// One bad row (not an object, a missing or empty id, or a non-string title) fails the whole
    /// list; an empty title is accepted and missing content becomes empty.
    /// </summary>
    public static IReadOnlyList<AnnouncementItem> ReadRows(IReadOnlyList<JsonElement> rows) => [.. rows.Select(
        row => row.ValueKind == JsonValueKind.Object &&
            Text(row, "id") is { Length: > 0 } id &&
            Text(row, "title") is { } title
                ? new AnnouncementItem(title, Text(row, "content") ?? string.Empty)
                {
                    Id = id,
                    ImageUrl = AnnouncementContent.SafeUrl(Text(row, "image_url")),
                    Url = AnnouncementContent.SafeUrl(Text(row, "url"))
                }
                : throw new System.IO.InvalidDataException(Localization.L.T("account_service.bulletin.invalid_response")!))];

    public static IReadOnlyList<AnnouncementItem> Merge(AnnouncementItem? client, IReadOnlyList<AnnouncementItem> account)
    {
        var notices = new List<AnnouncementItem>();
        if (client is not null)
            notices.Add(client with { Id = "client:" + client.Id });
        // The list position goes into the Id, so two bulletins with Id "7" become "account-0:7"
        // and "account-1:7".
        for (var index = 0; index < account.Count; index++)
        {
            var notice = account[index];
            // Id is not compared, so a bulletin matching the client alert or an earlier bulletin
            // is dropped.
            if (!notices.Any(item => item.Title == notice.Title &&
                item.Content == notice.Content &&
                item.ImageUrl == notice.ImageUrl &&
                item.Url == notice.Url))
            {
                notices.Add(notice with { Id = "account-" + index + ":" + notice.Id });
            }
        }
        return notices;
    }

    /// <summary>
    /// Numbers and other non-string values count as absent.
    /// </summary>
    private static string? Text(JsonElement value, string key) =>
        value.TryGetProperty(key, out var child) && child.ValueKind == JsonValueKind.String
            ? child.GetString()
            : null;
}
