/*
 * Holds a notification activation, a non-empty record id plus one of five actions, and converts it
 * to and from the text "record=<32 hex digits>;action=<name>". ToPipeRequest wraps that text as a
 * ScriptNotification import, and the parser's Validate turns it back through Parse. IsColdStart
 * recognizes the argument array that Windows supplies when a notification starts the app. Each
 * rejection throws the same InvalidDataException, which carries no input.
 */
using System.IO;

namespace Dordator.Client.Runtime;

public sealed record ScriptNotificationActivation(Guid RecordId, ScriptNotificationAction Action)
{
    /// <summary>Windows inserts exactly this token before user arguments on a "background" cold start.</summary>
    internal const string ColdMarker = "----AppNotificationActivated:";

    /// <summary>A cold start carries the marker alone or followed by the window parameter.</summary>
    internal static bool IsColdStart(string[]? arguments) => arguments is
        [ColdMarker] or
        [ColdMarker, ClientIdentity.WindowParameter];

    /// <summary>
    /// These names must stay in step with the action mapping in Parse, or round-tripping will fail.
    /// </summary>
    internal string ActionName => Action switch
    {
        ScriptNotificationAction.History => "history",
        ScriptNotificationAction.Copy => "copy",
        ScriptNotificationAction.OpenLink => "open-link",
        ScriptNotificationAction.ViewMedia => "view-media",
        ScriptNotificationAction.LoadImage => "load-image",
        _ => throw Invalid(),
    };

    internal string ToArguments()
    {
        if (RecordId == Guid.Empty) throw Invalid();
        // The "N" format writes 32 hex digits with no hyphens, so the longest result, for
        // view-media or load-image, is 57 characters, within Parse's limit of 96.
        return $"record={RecordId:N};action={ActionName}";
    }

    internal ImportActivation ToPipeRequest() => new(
        ImportActivationKind.ScriptNotification, ToArguments());

    internal static ScriptNotificationActivation Parse(string? arguments)
    {
        // Null or anything longer than 96 characters is rejected before any splitting.
        if (arguments is null || 96 < arguments.Length) throw Invalid();
        string? record = null;
        string? action = null;
        string[] fields = arguments.Split(';');
        // Exactly one ';' is required, so both fields must be present and there is no trailing
        // separator.
        if (fields.Length != 2) throw Invalid();
        for (int i = 0; i < fields.Length; i++)
        {
            string[] pair = fields[i].Split('=');
            if (pair.Length != 2) throw Invalid();
            // Keys are case-sensitive and may appear in either order; a repeated key falls to
            // default and throws.
            switch (pair[0])
            {
                case "record" when record is null:
                    record = pair[1];
                    break;
                case "action" when action is null:
                    action = pair[1];
                    break;
                default:
                    throw Invalid();
            }
        }
        // Only the hyphen-free 32-digit form is accepted, and the all-zero id is refused, as in
        // ToArguments.
        if (!Guid.TryParseExact(record, "N", out var recordId) || recordId == Guid.Empty)
            throw Invalid();
        ScriptNotificationAction parsedAction = action switch
        {
            "history" => ScriptNotificationAction.History,
            "copy" => ScriptNotificationAction.Copy,
            "open-link" => ScriptNotificationAction.OpenLink,
            "view-media" => ScriptNotificationAction.ViewMedia,
            "load-image" => ScriptNotificationAction.LoadImage,
            _ => throw Invalid(),
        };
        return new(recordId, parsedAction);
    }

    private static InvalidDataException Invalid() =>
        new("Script notification activation is malformed.");
}
