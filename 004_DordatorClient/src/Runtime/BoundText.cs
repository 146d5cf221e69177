namespace Dordator.Client.UI;

// Stand-in for a hidden string table: the texts and keys behind these names were hidden from a
// reader and are not in the repository. Each member returns its own name and recovers no text.
internal static class BoundText
{
    internal static string Vbs => nameof(Vbs);
    internal static string Vfc => nameof(Vfc);
    internal static string Vfs => nameof(Vfs);
    internal static string VrgCertificateSnapshotRefreshFailed => nameof(VrgCertificateSnapshotRefreshFailed);
    internal static string VrhSnapshotRestoreFailed => nameof(VrhSnapshotRestoreFailed);
    internal static string VrhSnapshotRestored => nameof(VrhSnapshotRestored);
    internal static string VriCandidateCheckFailed => nameof(VriCandidateCheckFailed);
    internal static string VriSnapshotRestored => nameof(VriSnapshotRestored);
    internal static string VrjCandidateCheckFailed => nameof(VrjCandidateCheckFailed);
}
