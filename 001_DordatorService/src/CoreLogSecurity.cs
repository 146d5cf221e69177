namespace DordatorDaemon;

/// <summary>
/// The wording of the core's own log lines that CoreSupervisor.DiagnoseTunStart reads to tell
/// why TUN did not start. The core writes lines such as
/// <c>time="…" level=error msg="Start TUN listening error: …"</c>.
/// </summary>
internal static class CoreLogSecurity
{
    internal const string TunFailurePrefix = "level=error msg=\"";
    internal const string TunFailureMarker = "Start TUN listening error: ";
    /// <summary>A file operation of the TUN workspace failed (Go reports "open PATH: …").</summary>
    internal const string TunFailureFileSuffix = "open ";
    internal const string WintunFactory = "wintun";
    internal const string PermissionAccessDenied = "access is denied";
    internal const string PermissionPermissionDenied = "permission denied";
    internal const string PermissionNoPermission = "no permission";
    internal const string PermissionAdministrator = "administrator";
    internal const string DriverCannotLoad = "unable to load";
    internal const string DriverNoSuchDevice = "no such device";
    internal const string DriverMissingModule = "the specified module could not be found";
    internal const string FirewallAccessDenied = "firewall: access is denied";
    internal const string FirewallPermissionDenied = "firewall: permission denied";
    internal const string FirewallBadObject = "firewall: invalid object";
}
