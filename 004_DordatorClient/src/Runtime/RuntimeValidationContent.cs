using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>Compares configuration texts by what they say, not how they are written.</summary>
internal static class RuntimeValidationContent
{
    /// <summary>
    /// True when both texts (YAML or JSON) read as the same tree; a text that does not read as a
    /// configuration is equivalent to nothing.
    /// </summary>
    internal static bool Equivalent(string left, string right)
    {
        try { return JsonNode.DeepEquals(ProfilePreparation.ParseImport(left), ProfilePreparation.ParseImport(right)); }
        catch (Exception error) when (error is InvalidDataException or FormatException or System.Text.Json.JsonException or YamlDotNet.Core.YamlException)
        {
            return false;
        }
    }
}
