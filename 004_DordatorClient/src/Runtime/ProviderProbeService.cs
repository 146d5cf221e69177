using System.Globalization;
using System.Net.Http;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Probes a provider of the account section (ClientController.AccountSection LoadAccountSectionAsync,
/// ClientAction.ProbeProvider): its source is read once over the system's route, within the
/// settings' test timeout. A failed or refused read is unreachable; a reply reports the usage and
/// expiry the provider announces in its subscription-userinfo header
/// (upload=…; download=…; total=…; expire=…). A provider that names no source gives no result.
/// </summary>
internal static class ProviderProbeService
{
    internal static async Task<ProviderProbe?> ProbeAsync(ProviderItem provider, ClientSettings settings, CancellationToken ct)
    {
        if (provider.Source is not { } source) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Math.Max(1, settings.TestTimeoutMs));
        using var client = new HttpClient(ResourceReadHandler.CreateHandler(new SubscriptionRoute(SubscriptionRouteKind.System)));
        try
        {
            using var reply = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode) return new(false, null, null, null, null);
            var fields = (reply.Headers.TryGetValues("subscription-userinfo", out var values) ? string.Join(';', values) : "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(field => field.Split('=', 2))
                .Select(pair => (Name: pair[0], Value: pair.Length == 2 && long.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (long?)null))
                .Where(pair => pair.Value is >= 0)
                .DistinctBy(pair => pair.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(pair => pair.Name, pair => pair.Value!.Value, StringComparer.OrdinalIgnoreCase);
            long? usage = fields.TryGetValue("upload", out var up) | fields.TryGetValue("download", out var down) ? up + down : null;
            DateTimeOffset? expires = fields.TryGetValue("expire", out var expire) && expire is > 0 and <= 253402300799 ? DateTimeOffset.FromUnixTimeSeconds(expire) : null;
            return new(true, null, expires, null, usage);
        }
        catch (Exception error) when (error is HttpRequestException || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new(false, null, null, null, null);
        }
    }
}
