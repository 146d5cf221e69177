namespace Dordator.Client.Backend;

// The app-request fence as ClientController.Providers.cs downloads a provider inside it.
internal sealed partial class ManagedClient
{
    /// <summary>
    /// Runs <paramref name="fetch"/> and then <paramref name="consume"/> on its result while
    /// <paramref name="fence"/> is held; a disposable result is disposed afterwards. Static: the
    /// fence is the runtime's, so a direct provider read needs no panel client.
    /// </summary>
    internal static async Task WithAppRequestFenceAsync<T>(IAsyncDisposable fence, Func<Task<T>> fetch, Func<T, Task> consume)
    {
        ArgumentNullException.ThrowIfNull(fence);
        var result = await fetch();
        try { await consume(result); }
        finally { (result as IDisposable)?.Dispose(); }
    }
}
