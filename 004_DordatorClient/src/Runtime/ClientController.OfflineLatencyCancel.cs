/*
 * Stops an offline latency probe through the backend service and, if the stop fails, falls back to
 * cancelling the local test token.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using YamlDotNet.Core;
namespace Dordator.Client.Runtime;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
	private async Task CancelOfflineLatencyAsync(OfflineLatencySession session, CancellationToken ct)
	{
		// There is nothing to stop unless the probe start was confirmed and no earlier stop
		// attempt has failed.
		if (!session.StartConfirmed || session.StopFailed)
			return;
		try
        {
            var response = await service.SendAsync(new ServiceRequest(ServiceAction.StopProbe,
                null, null, null, null, session.Id), ct);
            // Any state other than Stopped is thrown so that it lands in the catch below, the same
            // as a transport failure.
            if (response.State != CoreState.Stopped)
                throw new InvalidOperationException(response.Error ?? response.State);
		}
		catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Only the active session's token is cancelled, so a newer session is never aborted by
            // a stale stop.
            if (ReferenceEquals(offlineLatency, session))
            {
                try
                {
                    // If the token source is already disposed, that is ignored.
                    testCancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
	}
}
