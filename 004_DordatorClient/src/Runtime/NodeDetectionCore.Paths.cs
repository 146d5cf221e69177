namespace Dordator.Client.Runtime;

/// <summary>The detection core: a private core process that a detection run routes through.</summary>
internal sealed partial class NodeDetectionCore
{
    /// <summary>
    /// Throws when the path or any folder above it is a reparse point, so a link cannot redirect
    /// what the core reads or writes.
    /// </summary>
    internal static void RejectReparseAncestors(string path)
    {
        for (var current = new FileInfo(Path.GetFullPath(path)) as FileSystemInfo; current is not null;
             current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("A folder on the path is a link.");
        }
    }
}
