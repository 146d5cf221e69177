namespace Dordator.Client.Runtime;

internal sealed partial class RewriteManager
{
    /// <summary>
    /// A warning for the rewrite settings page when the scripts the engine downloaded and cached
    /// cannot be read (so they cannot be cleared either); null when the cache is readable or
    /// absent.
    /// </summary>
    internal string? CacheWarning
    {
        get
        {
            try
            {
                if (Directory.Exists(ScriptCacheDirectory)) _ = Directory.EnumerateFiles(ScriptCacheDirectory).Any();
                return null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return "The rewrite script cache cannot be read: " + error.Message;
            }
        }
    }
}
