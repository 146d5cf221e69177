/*
 * Defines a distinct HttpRequestException type, built from a message alone.
 */
using System.Net.Http;

namespace Dordator.Client.Runtime;

internal sealed class ProviderRouteUnavailable(string message) :
    HttpRequestException(message);
