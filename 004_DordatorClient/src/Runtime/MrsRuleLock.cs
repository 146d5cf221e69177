/*
 * Value-equal record of payload text, its format and its behavior.
 */
namespace Dordator.Client.Runtime;

public sealed record MrsRuleLock(string PayloadText, MrsFormat Format, MrsBehavior Behavior);
