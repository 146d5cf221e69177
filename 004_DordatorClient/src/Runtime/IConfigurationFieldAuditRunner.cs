/*
 * Declares one asynchronous audit that turns a list of field inputs into a single result, with an
 * optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal interface IConfigurationFieldAuditRunner
{
    Task<ConfigurationFieldAuditResult> AuditAsync(IReadOnlyList<ConfigurationFieldAuditInput> inputs, CancellationToken ct = default);
}
