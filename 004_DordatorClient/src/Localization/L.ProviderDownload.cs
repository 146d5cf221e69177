namespace Dordator.Client.Localization;

public static partial class L
{
    // Source texts of a provider downloaded straight from its url (passed through T).
    internal const string AppRequestProxyRead = "The provider could not be read.";
    internal const string FileSizeLimitExceeded = "The file is larger than allowed.";
}
