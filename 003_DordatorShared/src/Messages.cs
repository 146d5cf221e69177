namespace Dordator.Shared;

/// <summary>Messages of the shared library.</summary>
internal static class L
{
    internal static string ListenerTableQueryFailed() => "The listener table could not be read.";
    internal static string ListenerTableWrongSize() => "The listener table changed size while it was read.";
    internal static string ListenerTableTooShort() => "The listener table is shorter than its row count.";
}

internal static class Text
{
    internal static class T
    {
        internal static string ProxyNodeBackendReady => "Ready";
        internal static string ProxyNodeBackendUnsupported(IReadOnlyList<string> backends) => "Unsupported by " + string.Join(", ", backends);
    }
}
