/*
 * Asks the service for geo resources only when the given configuration text lists any of its own.
 * Otherwise it returns null without a request.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Shared;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Owns backend I/O and exposes immutable UI snapshots.</summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task<JsonObject?> ActiveConfigurationAsync(string configuration, string? probeId, CancellationToken ct)
    {
        // An invalid JSON text throws from JsonNode.Parse. A missing key, or a value that is not
        // an object, gives null here.
        JsonObject? resources = JsonNode.Parse(configuration)?["geo-resources"] as JsonObject;
        // Null means there are no geo resources; an empty object means the service replied without
        // any.
        if (resources is null || resources.Count <= 0) return null;
        // A null probeId sends ApplyConfiguration. A probe id sends ValidateConfiguration with
        // that id. Both are scoped to the managed profile of the current account scope.
        ServiceReply reply = await service.SendAsync(new ServiceRequest(
            probeId is null ? ServiceAction.ApplyConfiguration : ServiceAction.ValidateConfiguration,
            null, ManagedProfileId(CurrentAccountScope), null, null, probeId, null, null, null, null, false, null, null, null, null, false), ct);
        // Empty reply data is read as an empty object, and a missing or non-object "geo-resources"
        // also gives an empty object. So after the request the result is never null.
        return JsonNode.Parse(reply.Data ?? "{}")?["geo-resources"] as JsonObject ?? [];
    }
}
