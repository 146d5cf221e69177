/*
 * Turns command-line arguments into an activation. A two-argument automation option is validated
 * and normalized through AutomationCommandParser. All other input goes to ImportActivationParser.
 */
namespace Dordator.Client.Runtime;

public static class ClientActivationParser
{
    public static ImportActivation ParseArguments(string[]? arguments)
    {
        if (arguments is { Length: 2 })
        {
            var option = arguments[0];
            var value = arguments[1];
            // Because && binds tighter than ||, the first option accepts any value. The second
            // option needs an absolute URI with the expected scheme and a host other than one
            // excluded value. Parse throws on invalid input.
            if (option == baa.dli.aAZ() || option == baa.dli.aAz() && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == baa.dli.aAv() && !uri.Host.Equals(baa.dli.aaA(), StringComparison.OrdinalIgnoreCase))
                return new(ImportActivationKind.Automation, AutomationCommandParser.Parse(value).ToUri());
        }
        return ImportActivationParser.ParseArguments(arguments);
    }
}
