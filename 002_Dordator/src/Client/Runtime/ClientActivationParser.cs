/*
 * Sends two-argument vpnhood automation launches through AutomationCommandParser and rewrites them
 * as canonical command URIs; every other argument list goes to ImportActivationParser unchanged.
 */
using System;

namespace Dordator.Client.Runtime;

public static class ClientActivationParser
{
    public static ImportActivation ParseArguments(string[] arguments)
    {
        if (arguments is [var first, var second] && ((first == LocalAutomationRequest.ProtocolArgument) || (first == ImportActivationCodec.Argument && Uri.TryCreate(second, UriKind.Absolute, out Uri? uri) && uri.Scheme == "vpnhood" && !uri.Host.Equals(LocalAutomationProtocol.IpcScheme, StringComparison.OrdinalIgnoreCase))))
            return new(ImportActivationKind.Automation, AutomationCommandParser.Parse(second).ToUri());
        return ImportActivationParser.ParseArguments(arguments);
    }
}
