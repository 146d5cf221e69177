namespace Dordator.Client.Runtime;

/// <summary>The configuration sections that declare providers.</summary>
internal static class ProviderSections
{
    /// <summary>Proxy providers: the sets of nodes a profile draws from.</summary>
    internal const string ProviderSets = "proxy-providers";
    /// <summary>Rule providers.</summary>
    internal const string Api = "rule-providers";
}

/// <summary>Keys of one provider declaration.</summary>
internal static class ProviderFields
{
    internal const string Type = "type";
    internal const string UpdateInterval = "interval";
}

/// <summary>Values of a provider declaration's type.</summary>
internal static class ProviderTypes
{
    internal const string File = "file";
}
