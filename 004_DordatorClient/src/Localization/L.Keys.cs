/*
 * Adds to the partial class L a nested Keys class of English source texts for the configuration
 * field audit's severity prefixes, failure messages and path labels.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    /// <summary>Source texts of the configuration field audit.</summary>
    internal static class Keys
    {
        /// <summary>
        /// Each severity prefix ends with a space, so a prefix followed by a message such as "x"
        /// reads "Error: x".
        /// </summary>
        internal const string ConfigAuditErrorPrefix = "Error: ";
        internal const string ConfigAuditWarningPrefix = "Warning: ";
        internal const string ConfigAuditNoticePrefix = "Notice: ";
        internal const string ConfigAuditContractViolation = "The configuration audit returned an invalid result.";
        internal const string ConfigAuditInputContractViolation = "The configuration audit received invalid input.";
        internal const string ConfigAuditInputExceedsLimit = "The configuration audit input is too large.";
        internal const string ConfigAuditMapKey = "map key";
        internal const string ConfigAuditUnknownFieldPath = "unknown field";
        internal const string ConfigAuditExactPath = "field";
    }
}
