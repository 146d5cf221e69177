using System.IO;

namespace Dordator.Shared;

/// <summary>Single source of truth for the product executable identity.</summary>
public static class ClientExecutable
{
    public const string FileName = "dordator.exe";

    /// <summary>Accepted installations produced before the executable rename.</summary>
    public const string LegacyFileName = "Dordator.Wpf.Dev.exe";

    public static string InDirectory(string directory)
        => Path.GetFullPath(Path.Combine(directory, FileName));

    /// <summary>
    /// The match is on file name only and ignores case; the directory is not checked.
    /// </summary>
    public static bool IsKnown(string path)
    {
        string[] known = [FileName, LegacyFileName];
        return known.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Canonical shortcut target, followed by accepted legacy spelling when applicable.</summary>
    public static string[] CompatiblePaths(string executable)
    {
        // An unknown file name is matched only by its own full path and gets no legacy alias.
        if (!IsKnown(executable))
        {
            return [Path.GetFullPath(executable)];
        }

        string directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        // The first entry is the canonical name, and callers creating shortcuts rely on that
        // order.
        return [InDirectory(directory), Path.Combine(directory, LegacyFileName)];
    }

    /// <summary>
    /// Both sides are fully resolved and compared ignoring case, as Windows paths are.
    /// </summary>
    public static bool Matches(string actual, string expected)
        => actual is not null && CompatiblePaths(expected).Any(path =>
            string.Equals(Path.GetFullPath(actual), path, StringComparison.OrdinalIgnoreCase));
}
