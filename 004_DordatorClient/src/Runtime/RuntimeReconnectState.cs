using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

/// <summary>Where a reconnect that a trigger (an interruption, a resume) started ended.</summary>
internal enum RuntimeReconnectState
{
    // The core could not be had back; the connection is let go.
    Released,
}

/// <summary>The status text of a reconnect state.</summary>
internal static class ReconnectStatusMessage
{
    internal static string Text(RuntimeReconnectState state) => state switch
    {
        _ => L.T(L.ConnectionInterrupted),
    };
}

/// <summary>A launch detail that reports the core was denied access (Windows error 5).</summary>
internal static class RuntimeAccessDeniedMessage
{
    internal static bool Matches(string? detail) =>
        !string.IsNullOrEmpty(detail) &&
        (detail.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
         detail.Contains("0x80070005", StringComparison.OrdinalIgnoreCase) ||
         detail.Contains(nameof(UnauthorizedAccessException), StringComparison.Ordinal));
}

/// <summary>A launch detail that reports the elevation was refused (Windows error 1223).</summary>
internal static class RuntimeElevation
{
    internal static bool Failed(string? detail) =>
        !string.IsNullOrEmpty(detail) &&
        (detail.Contains("canceled by the user", StringComparison.OrdinalIgnoreCase) ||
         detail.Contains("0x800704C7", StringComparison.OrdinalIgnoreCase) ||
         detail.Contains("1223", StringComparison.Ordinal));
}
