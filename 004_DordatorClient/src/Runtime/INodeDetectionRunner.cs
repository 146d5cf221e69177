/*
 * Declares an asynchronously disposable runner that executes a detection request and reports
 * events through a callback, with a separate stop call and a NeedsCleanup flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal interface INodeDetectionRunner : IAsyncDisposable
{
    bool NeedsCleanup { get; }

    Task<NodeDetectionRunResult> RunAsync(NodeDetectionRunRequest request, Action<NodeDetectionEvent> onEvent, CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
