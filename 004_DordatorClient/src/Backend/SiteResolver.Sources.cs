using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace Dordator.Client.Backend;

public sealed partial class SiteResolver
{
    /// <summary>
    /// Reads one discovery source's gateway list, then asks its gateways in order for the site
    /// descriptor. A gateway that several sources list is asked once; the first descriptor wins.
    /// </summary>
    private async Task<SiteResolution?> ResolveOneAsync(Uri source, ConcurrentDictionary<string, Task<SiteResolution?>> requests, CancellationToken ct)
    {
        IReadOnlyList<Uri> gateways;
        try
        {
            var reply = await FetchAsync(source, ManagedText.Phrase(1212), 5, ct).ConfigureAwait(false);
            if (reply.Status != 200) return null;
            gateways = ApiAddresses(reply.Data);
            reply.ConfirmRoute?.Invoke();
        }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return null; }
        catch (Exception e) when (e is JsonException or HttpRequestException or BackendException) { return null; }
        foreach (var gateway in gateways)
        {
            var resolved = await requests.GetOrAdd(gateway.AbsoluteUri, _ => ResolveGatewayAsync(gateway, ct)).ConfigureAwait(false);
            if (resolved is not null) return resolved;
        }
        return null;
    }
}
