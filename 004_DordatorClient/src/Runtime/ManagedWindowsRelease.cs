/*
 * Turns a JSON release description into a ManagedWindowsRelease and rejects it unless it names
 * this client's product, application and platform. Decode first checks those fields and the
 * enabled flag through Field. A disabled release stops there. An enabled one has its version and
 * build parsed, its download address checked as HTTPS and its notes split into lines. The update
 * flag comes from comparing the parsed version with the client's own.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

internal sealed record ManagedWindowsRelease(bool Enabled, string Version, ulong Build, bool HasUpdate,
    Uri? Download, IReadOnlyList<string> Notes)
{
    public bool Enabled { get; init; } = Enabled;
    public string Version { get; init; } = Version;
    public ulong Build { get; init; } = Build;
    public bool HasUpdate { get; init; } = HasUpdate;
    public Uri? Download { get; init; } = Download;
    public IReadOnlyList<string> Notes { get; init; } = Notes;
    /// <summary>
    /// These are empty by default. Decode fills them only for enabled releases, and a missing or
    /// non-string field also leaves them empty.
    /// </summary>
    internal string Architecture { get; init; } = "";
    internal string Sha256 { get; init; } = "";
    internal string Signature { get; init; } = "";

    private static string Optional(JsonElement value, string name) =>
        value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()!
            : "";

    internal static ManagedWindowsRelease Decode(JsonElement value, ClientIdentity identity)
    {
        identity.Validate();
        if (Field(value, "product") != identity.Product ||
            Field(value, "applicationId") != identity.ApplicationId ||
            Field(value, "platform") != ClientIdentity.Platform ||
            !value.TryGetProperty("enabled", out var enabled)
            || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Managed WindowsApp response is invalid.");
        // A disabled release skips the version, URL and notes checks, so those fields may be
        // absent from the response.
        if (!enabled.GetBoolean()) return new(false, "", default, false, null, Array.Empty<string>());
        var version = Field(value, "version"); var parts = VersionParts(version, Field(value, "build"));
        var expected = VersionParts(identity.Version, identity.Build);
        var download = Https(Field(value, "downloadUrl"));
        // An array keeps only its string items, one per line. Any other kind, or a missing field,
        // gives no notes.
        var notes = value.TryGetProperty("releaseNotes", out var note)
            ? note.ValueKind switch
            {
                JsonValueKind.Array => string.Join("\n",
                    note.EnumerateArray()
                        .Where(n => n.ValueKind == JsonValueKind.String)
                        .Select(n => n.GetString())),
                JsonValueKind.String => note.GetString(),
                _ => null,
            }
            : null;
        var lines = string.IsNullOrWhiteSpace(notes) ? Array.Empty<string>()
            : notes!.ReplaceLineEndings("\n").Split('\n');
        // Tuples compare element by element, so version 1.2.3 build 41 beats 1.2.3 build 40, and
        // 1.3.0 beats 1.2.9 whatever the builds are.
        return new(true, version, parts.Tag, parts.CompareTo(expected) > 0, download, lines)
        {
            Architecture = Optional(value, "architecture"),
            Sha256 = Optional(value, "sha256"),
            Signature = Optional(value, "signature"),
        };
    }

    private static string Field(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var item)
            || item.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Managed WindowsApp response field is invalid: " + name);
        return item.GetString()!;
    }

    private static (ulong Major, ulong Minor, ulong Patch, ulong Tag) VersionParts(string version, string build)
    {
        var parts = version.Split('.');
        if (parts.Length != 3 || !Number(parts[0], out var major) || !Number(parts[1], out var minor)
            || !Number(parts[2], out var patch) || !Number(build, out var tag))
            throw new InvalidDataException("Managed WindowsApp version is invalid.");
        return (major, minor, patch, tag);
    }

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and separators, and TryParse fails on empty text or
    /// on values above ulong's maximum.
    /// </summary>
    private static bool Number(string value, out ulong result) =>
        ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result);

    private static Uri Https(string value)
    {
        // Whitespace, control characters and backslashes are rejected in the raw text before
        // parsing. The parsed URL must also have a host and no user info.
        if (value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\')
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length != 0 || uri.Port is < 1 or > 65535)
            throw new InvalidDataException("Managed WindowsApp update URL is invalid.");
        return uri;
    }

    /// <summary>
    /// Prints only these two fields and leaves out the address, notes, hash and signature.
    /// </summary>
    public override string ToString() => $"ManagedWindowsRelease(Enabled={Enabled}, Build={Build})";
}
