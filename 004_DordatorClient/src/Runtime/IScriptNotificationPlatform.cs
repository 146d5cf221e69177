/*
 * Abstracts a notification platform that reports a system state, can refresh, shows a record with
 * an optional local image path and expiry time, and removes notifications one at a time by id or
 * all together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal interface IScriptNotificationPlatform
{
    ScriptNotificationSystemState SystemState { get; }

    Task RefreshAsync(CancellationToken ct);

    Task ShowAsync(ScriptNotificationRecord record, string? localImagePath, DateTimeOffset? expiresAt, CancellationToken ct);

    Task RemoveAsync(Guid id, CancellationToken ct);

    Task RemoveAllAsync(CancellationToken ct);
}
