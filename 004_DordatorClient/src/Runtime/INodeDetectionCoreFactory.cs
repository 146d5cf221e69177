/*
 * Builds a detection core tied to the given run identifier.
 */
using System;

namespace Dordator.Client.Runtime;

internal interface INodeDetectionCoreFactory
{
    INodeDetectionCore Create(Guid runId);
}
