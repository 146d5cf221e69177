/*
 * Contract for an asynchronously disposable converter that turns raw bytes and a behavior string
 * into a JSON array, with an explicit stop.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal interface IMrsRuleConverter : IAsyncDisposable
{
    bool NeedsCleanup { get; }

    Task<JsonArray> ConvertAsync(ReadOnlyMemory<byte> bytes, string behavior, CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
