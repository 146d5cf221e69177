namespace Dordator.Client.Runtime;

/// <summary>Field names of the panel's JSON replies.</summary>
internal static class Keys
{
    internal const string Id = "id";
    internal const string PlanId = "plan_id";
    internal const string Sell = "sell";
    internal const string Renew = "renew";
    internal const string CapacityLimit = "capacity_limit";
    internal const string Status = "status";
    internal const string Subject = "subject";
    internal const string Message = "message";
    internal const string IsMine = "is_me";
    internal const string CreatedAt = "created_at";
    internal const string UpdatedAt = "updated_at";
    internal const string Enable = "withdraw_enable";
    internal const string Legacy = "withdraw_methods";
    internal const string Minimum = "withdraw_minimum";
    internal const string NoticeText = "notice";
    internal const string Link = "link";
    internal const string RequireLogin = "require_login";
    internal const string AllowedEmails = "allowed_emails";
    internal const string CheckBlacklist = "check_blacklist";
    internal const string CheckIntegrity = "check_integrity";
    internal const string CheckSandbox = "check_sandbox";
    internal const string Enabled = "enabled";
    internal const string Mode = "mode";
    internal const string Address = "address";
    internal const string Destination = "destination";
    internal const string EndpointBase = "endpoint_base";
    internal const string Identity = "identity";
    internal const string Slug = "slug";
    internal const string WebsiteToken = "website_token";
}

/// <summary>Messages of the node detection core.</summary>
internal static partial class ClientText
{
    internal const string NodeDetectionInvalidArguments = "The node detection arguments are invalid.";
    internal const string NodeDetectionReservedSelectorName = "The detection selector name is already in use.";
    internal const string NodeDetectionSelectableNodeNotFound = "The node to detect was not found.";
    internal const string NodeDetectionExecutionSourceProviderMissing = "The node's provider was not found.";
    internal const string NodeDetectionConfigurationRoundTripMismatch = "The detection configuration changed when it was written out.";
    internal static string NodeDetectionStartingStage() => "Starting";
    internal static string NodeDetectionRunningStage() => "Running";
    internal static string NodeDetectionCompletedStage() => "Completed";
    internal static string NodeDetectionFailedStage() => "Failed";
    internal static string NodeDetectionCancelledStage() => "Cancelled";
    internal static string NodeDetectionCleanupFailedStage() => "Cleanup failed";
    internal static string NodeDetectionCleanupFailedPrefix() => "Cleanup failed: ";
}

/// <summary>Messages of the runtime.</summary>
internal static partial class Strings
{
    internal const string RewriteCachePathInvalid = "The rewrite cache path is invalid.";
}
