/*
 * Turns the JSON object a detection script emits into a ScriptNotificationEvent and rejects it
 * unless Validate accepts it: version 1, byte-bounded texts, no stray control characters, absolute
 * http(s) links, and an action only when its target is present. ForHistory revalidates an event
 * and trims an http(s) source down to scheme, host, port and path before it is kept.
 * ScriptNotificationRecord pairs a kept event with its id, time and delivery details.
 * ScriptNotificationActivation encodes a record id and action as "id=…;action=…" and parses that
 * string back strictly. FromStart reads a notification's argument only when the process arguments
 * carry the cold-start marker.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.Json;

namespace Dordator.Client.Runtime;

public sealed record ScriptNotificationEvent(
    int Version,
    string Source,
    string Title,
    string Subtitle,
    string Body,
    bool Sound,
    string? Action = null,
    string? Url = null,
    string? Text = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("mediaURL")] string? MediaUrl = null,
    bool AutoDismiss = false)
{
    /// <summary>
    /// Throws InvalidDataException before any trimming when the event breaks a Validate rule.
    /// </summary>
    public ScriptNotificationEvent ForHistory()
    {
        ScriptNotificationParser.Validate(this);
        if (Uri.TryCreate(Source, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https")
        {
            var src = new UriBuilder(uri)
                { UserName = "", Password = "", Query = "", Fragment = "" };
            var value = src.Uri.AbsoluteUri;
            // Validate allows a source of up to 2048 bytes, but a trimmed http(s) source longer
            // than 512 bytes is stored as "script". A source that is not http(s) is returned
            // unchanged.
            if (ScriptNotificationParser.Utf8.GetByteCount(value) > 512)
                value = "script";
            return this with { Source = value };
        }
        return this;
    }
}

public sealed record ScriptNotificationRecord(
    Guid Id, DateTimeOffset CreatedAt, ScriptNotificationEvent Event,
    string Delivery, string? ActionResult = null,
    string? AttachmentStatus = null, DateTimeOffset? DismissAt = null);

public sealed record ScriptNotificationActivation(
    Guid RecordId, ScriptNotificationAction Action)
{
    internal const string ColdMarker = "----AppNotificationActivated:";

    /// <summary>
    /// True only for exactly [marker] or [marker, "activation"], because &amp;&amp; binds tighter
    /// than ||. A null array matches neither pattern.
    /// </summary>
    internal static bool IsColdStart(string[]? arguments) => arguments is
    {
        Length: 1
    } args && args[0] == ColdMarker ||
        arguments is { Length: 2 } pair && pair[0] == ColdMarker &&
        pair[1] == "activation";

    /// <summary>
    /// A start by a notification click: the cold-start arguments, with the notification's own
    /// argument (read only then) as Parse reads it; an argument Parse refuses is no activation.
    /// </summary>
    internal static ScriptNotificationActivation? FromStart(string[]? arguments, Func<string?> notificationArgument)
    {
        if (!IsColdStart(arguments)) return null;
        // A null argument becomes "", which splits into one part, so Parse refuses it and
        // FromStart returns null.
        try { return Parse(notificationArgument() ?? ""); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// An Action value outside the five named ones throws rather than producing a name that Parse
    /// could not read back.
    /// </summary>
    internal string ActionName => Action switch
    {
        ScriptNotificationAction.History => "history",
        ScriptNotificationAction.Copy => "copy",
        ScriptNotificationAction.OpenLink => "open",
        ScriptNotificationAction.ViewMedia => "media",
        ScriptNotificationAction.LoadImage => "load-image",
        _ => throw Invalid()
    };

    internal string ToArguments()
    {
        if (RecordId == Guid.Empty) throw Invalid();
        // A "D" Guid is 36 characters, so the longest result, with "load-image", is 57 characters
        // and stays under Parse's 96-character cap.
        return "id=" + RecordId.ToString("D") + ";action=" + ActionName;
    }

    internal ImportActivation ToPipeRequest() => new(
        ImportActivationKind.ScriptNotification, ToArguments(), null);

    internal static ScriptNotificationActivation Parse(string arguments)
    {
        // The length cap is checked before any splitting.
        if (arguments is null || arguments.Length > 96) throw Invalid();
        string? id = null, action = null;
        var parts = arguments.Split(';');
        // A trailing or doubled ';' yields a third part and fails.
        if (parts.Length != 2) throw Invalid();
        foreach (var part in parts)
        {
            var pair = part.Split('=');
            // A value containing '=' splits into three pieces and is refused.
            if (pair.Length != 2) throw Invalid();
            // Each key is accepted once; a repeated or unknown key throws.
            if (pair[0] == "id" && id is null) id = pair[1];
            else if (pair[0] == "action" && action is null) action = pair[1];
            else throw Invalid();
        }
        if (!Guid.TryParseExact(id, "D", out var guid) || guid == Guid.Empty) throw Invalid();
        var name = action switch
        {
            "history" => ScriptNotificationAction.History,
            "copy" => ScriptNotificationAction.Copy,
            "open" => ScriptNotificationAction.OpenLink,
            "media" => ScriptNotificationAction.ViewMedia,
            "load-image" => ScriptNotificationAction.LoadImage,
            _ => throw Invalid()
        };
        return new(guid, name);
    }

    private static InvalidDataException Invalid() => new("Invalid script notification activation.");
}

/// <summary>
/// Reads the notification a detection script emits: a JSON object of version 1 whose texts are
/// bounded and whose links are absolute http(s) addresses. An action needs what it acts on:
/// "copy" its text, "open" its link.
/// </summary>
internal static class ScriptNotificationParser
{
    /// <summary>
    /// Because of throwOnInvalidBytes, a lone surrogate makes GetByteCount throw, and Text catches
    /// that as invalid.
    /// </summary>
    internal static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Web defaults expect camelCase names. Matching is case-sensitive and unknown properties
    /// throw, so only the exact names, including "mediaURL", are read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    internal static ScriptNotificationEvent Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        ScriptNotificationEvent? parsed;
        // JsonException is mapped to InvalidDataException, so callers handle one failure type.
        try { parsed = value.Deserialize<ScriptNotificationEvent>(Options); }
        catch (JsonException) { throw Invalid(); }
        Validate(parsed ?? throw Invalid());
        return parsed;
    }

    internal static void Validate(ScriptNotificationEvent value)
    {
        // Source and Title must be non-blank, Subtitle and Body may be empty, and only Body and
        // Text may contain line breaks or tabs.
        if (value.Version != 1
            || !Text(value.Source, 2048, false) || !Text(value.Title, 256, false)
            || !Text(value.Subtitle, 256, true) || !Text(value.Body, 4096, true, true)
            || value.Text is not null && !Text(value.Text, 4096, false, true)
            || value.Url is not null && !Link(value.Url)
            || value.MediaUrl is not null && !Link(value.MediaUrl))
            throw Invalid();
        // Only "copy" with Text or "open" with Url passes. Other names, such as "media", are
        // refused here.
        switch (value.Action)
        {
            case null: break;
            case "copy" when value.Text is not null: break;
            case "open" when value.Url is not null: break;
            default: throw Invalid();
        }
    }

    /// <summary>Bounded UTF-8 text without control characters (line breaks allowed where multiline).</summary>
    private static bool Text(string? value, int maximumBytes, bool mayBeEmpty, bool multiline = false)
    {
        // Whitespace-only text counts as empty.
        if (value is null || !mayBeEmpty && value.Trim().Length == 0) return false;
        try { if (Utf8.GetByteCount(value) > maximumBytes) return false; }
        catch (System.Text.EncoderFallbackException) { return false; }
        // Of the control characters, only '\n', '\r' and '\t' are allowed, and only when multiline
        // is set.
        return !value.Any(c => char.IsControl(c) && !(multiline && c is '\n' or '\r' or '\t'));
    }

    private static bool Link(string value) =>
        Text(value, 2048, false) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0;

    private static InvalidDataException Invalid() => new("The script notification is invalid.");
}
