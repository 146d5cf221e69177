/*
 * Delegate type that fetches raw bytes for a route, given its JSON source object, the route name,
 * an address, multi-valued headers and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal delegate Task<byte[]> ProviderRouteFetch(
    JsonObject source,
    string route,
    Uri address,
    IReadOnlyDictionary<string, string[]> headers,
    CancellationToken cancellation);
