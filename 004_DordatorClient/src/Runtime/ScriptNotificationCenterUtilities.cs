/*
 * Evaluates a scope check, treating any exception it throws as not current.
 */
using System;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private static bool Current(Func<bool> scope)
    {
        try
        {
            return scope();
        }
        catch
        {
            return false;
        }
    }
}
