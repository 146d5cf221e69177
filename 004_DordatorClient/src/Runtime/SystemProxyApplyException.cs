/*
 * Wraps a failed system proxy change, keeping the inner message and cause.
 */
namespace Dordator.Client.Runtime;

internal sealed class SystemProxyApplyException(Exception inner)
    : InvalidOperationException(Localization.L.F("status.systemProxyFailed", inner.Message), inner);
