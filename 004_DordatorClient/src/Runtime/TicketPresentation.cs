/*
 * Builds a TicketItem view model from a backend ticket JSON object, including its messages only
 * when detail is requested. The numeric status sets the label and whether replies are allowed, and
 * timestamps are read as Unix seconds.
 */
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using static Dordator.Client.Backend.Protocol;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

internal static class TicketPresentation
{
    internal static TicketItem Parse(JsonElement value, bool detail) {
        var status = RequiredInt64(value, Keys.Status);
        // Message rows from T1045 are parsed only in detail mode; a list view gets an empty array.
        var items = detail ? ManagedClient.Rows(value, Tokens.T1045).Select(x => new TicketMessageItem(RequiredString(x, Keys.Id), RequiredString(x, Keys.Message), CommerceRules.OptionalFlag(x, Keys.IsMine), Time(x, Keys.CreatedAt))
        {
            UpdatedAt = Time(x, Keys.UpdatedAt)
        }).ToArray() : [];
        // Status 0 and status 1 each get their own label, and any other value shares a third.
        var closed = status == 0 ? Tokens.T1046 : status == 1 ? Tokens.T1047 : Tokens.T1048;
        var id = RequiredInt64(value, Keys.Id).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var subject = RequiredString(value, Keys.Subject);
        // The update time is shown in local time using format T1049, or as T1050 when missing.
        // Messages are joined, each prefixed by a marker for mine, not mine or unknown.
        return new(id, subject, closed, Time(value, Keys.UpdatedAt)?.ToLocalTime().ToString(Tokens.T1049) ?? Tokens.T1050, string.Join(Tokens.T1051,
            items.Select(item => (item.IsMe == true ? Tokens.T1052 : item.IsMe == false ? Tokens.T1053 : Tokens.T1054) + item.Text)))
        {
            MessageItems = items,
            CanReply = status == 0
        };
    }

    private static DateTimeOffset? Time(JsonElement value, string key) {
        var seconds = CommerceRules.OptionalInteger(value, key);
        // Zero is treated the same as a missing timestamp.
        if (seconds is null or 0) return null;
        // Seconds outside the range DateTimeOffset supports become a backend response error.
        try { return DateTimeOffset.FromUnixTimeSeconds(seconds.Value); } catch (ArgumentOutOfRangeException) { throw BackendException.Response(T(Tokens.T1055)); }
    }
}
