/*
 * Enums plus a value record carrying payload text, format, behavior and source URI.
 */
namespace Dordator.Client.Runtime;

public enum MrsBehavior
{
    Domain,
    IpCidr,
    Classical
}

public enum MrsFormat
{
    Text,
    Yaml
}

public readonly record struct MrsConversionRequest(
    string PayloadText,
    MrsFormat Format,
    MrsBehavior Behavior,
    string SourceUri);
