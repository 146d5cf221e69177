using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>What a sign-in identifier is: the panel's accounts are e-mail addresses.</summary>
internal enum LoginIdentifierKind
{
    Unknown,
    Email,
}

/// <summary>Tells what kind of identifier the user signed in with.</summary>
internal static class LoginIdentity
{
    /// <summary>An address the sign-in form accepts is an e-mail; anything else is Unknown.</summary>
    internal static LoginIdentifierKind Classify(string identifier) =>
        AuthenticationWindow.EmailValidationMessage(identifier) is null ? LoginIdentifierKind.Email : LoginIdentifierKind.Unknown;
}
