using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

public sealed partial class ProfileRepository
{
    public static JsonObject Parse(string text)
    {
        // The limit is 16 MiB of trimmed UTF-8, so 16 * 1024 * 1024 = 16,777,216 bytes. Blank text
        // is rejected.
        if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text.Trim()) > 16 * 1024 * 1024)
            throw new InvalidDataException(L.T("profiles.jsonInvalid"));
        // Text that does not start with a brace is read as YAML. Text that starts with a brace but
        // fails to parse as JSON is tried as YAML too.
        if (!text.TrimStart().StartsWith('{')) return YamlConfigurationReader.Parse(text);
        try
        {
            return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException(L.T("profiles.jsonInvalid"));
        }
        catch (JsonException)
        {
            return YamlConfigurationReader.Parse(text);
        }
    }
}
