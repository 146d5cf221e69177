namespace Dordator.Client.Localization;

// Stand-in for hidden strings of ClientController.NodeDetection.cs: the text behind these names was
// hidden from a reader and is not in the repository. Each member returns its own name and recovers
// no text.
public static partial class L
{
    internal static class _L8O0Xx
    {
        internal static string U4AA3Switching06d1 => nameof(U4AA3Switching06d1);
    }

    internal static string _20QIDCleanupFailed7a9d => nameof(_20QIDCleanupFailed7a9d);
    internal static string P8MQLastResult6137 => nameof(P8MQLastResult6137);
    internal static string UUHF1DTheLocalResourcesChangedDuring2336 => nameof(UUHF1DTheLocalResourcesChangedDuring2336);
    internal static string IHJEReparsePointsAreNotSupportedIn77a6 => nameof(IHJEReparsePointsAreNotSupportedIn77a6);
}
