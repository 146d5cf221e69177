using System.Text.Json.Nodes;

namespace Dordator.Service;

/// <summary>The text form of a runtime configuration, as the core reads it from its file and its controller.</summary>
internal static class CoreRuntimeJson
{
    internal static string Serialize(JsonNode node) => node.ToJsonString();
}
