/*
 * Lets an error supply a key for looking up its localized message.
 */
namespace Dordator.Client.Localization;

internal interface ILocalizedError
{
    string LocalMessageKey { get; }
}
