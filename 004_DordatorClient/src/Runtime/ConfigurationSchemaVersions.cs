namespace Dordator.Client.Runtime;

/// <summary>The versions of the client's stored files; a file of another version is not read.</summary>
internal static class ConfigurationSchemaVersions
{
    internal const int Preferences = 1;
}
