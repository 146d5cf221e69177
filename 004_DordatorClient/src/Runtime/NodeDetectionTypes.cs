/*
 * Records for a node detection run: request parameters, the JSON result with a cached-script flag,
 * and events.
 */
using System;
using System.Text.Json;
namespace Dordator.Client.Runtime;
sealed record NodeDetectionRunRequest(
    Guid RunId, string Node, string ScriptInput, string Argument,
    double TimeoutSeconds, int ProxyPort);
sealed record NodeDetectionRunResult(
    JsonElement Result, bool UsedCachedScript);
sealed record NodeDetectionEvent(
    NodeDetectionEventKind Kind, JsonElement Value);
