namespace Dordator.Shared;

/// <summary>Identifies the two supported client executable names.</summary>
public static class ClientExecutable
{
    /// <summary>Canonical executable name.</summary>
    public const string FileName = "dordator.exe";
    /// <summary>Legacy executable name accepted for compatibility.</summary>
    public const string LegacyFileName = "Dordator.Wpf.Dev.exe";
    /// <summary>Returns the canonical path in <paramref name="directory"/>.</summary>
    public static string InDirectory(string directory) => Path.GetFullPath(Path.Combine(directory, FileName));
    /// <summary>Returns true when a path names a built-in compatible client.</summary>
    public static bool IsKnown(string path) => new[] { FileName, LegacyFileName }.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>Returns compatible paths with the recorded executable first.</summary>
    public static string[] CompatiblePaths(string executable)
    {
        // Paths that do not name a built-in client match only themselves, normalised to a full
        // path.
        if (!IsKnown(executable)) return [Path.GetFullPath(executable)];
        // A known file name always has a parent directory after full-path normalisation, so the
        // null-forgiving operator holds.
        var directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        // The canonical name comes first, then the legacy name in the same directory; comparisons
        // later ignore case.
        return [InDirectory(directory), Path.Combine(directory, LegacyFileName)];
    }
    /// <summary>Returns true when two paths identify the same compatible client.</summary>
    public static bool Matches(string actual, string expected)
        => actual is not null && CompatiblePaths(expected).Any(path => string.Equals(Path.GetFullPath(actual), path, StringComparison.OrdinalIgnoreCase));
}
