using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    // At most this many rejected lines are listed one by one; ManualImportFailures counts the rest.
    const int MaximumListedImportFailures = 20;

    /// <summary>
    /// Reads pasted text for a manual import. Share links (plain, or a base64 block of them) are
    /// read line by line: a line that can't be read is counted and listed in the summary instead
    /// of failing the import, as long as one node was read. Any other text is a profile body and
    /// is read by <see cref="ParseImport"/>.
    /// </summary>
    internal static ManualImportDraft ParseManualImport(string input)
    {
        if (string.IsNullOrWhiteSpace(input) || Encoding.UTF8.GetByteCount(input.Trim()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is empty or too large"));
        var text = input.Trim();
        var decodedBase64 = false;
        if (!text.StartsWith('{') && !text.StartsWith('[') && !text.Contains(':') && TryBase64(text) is { } decoded && decoded.Contains('\n'))
        {
            text = decoded.Trim();
            decodedBase64 = true;
        }
        var lines = text.Split('\n').Select(x => x.Trim()).ToArray();
        var first = lines.FirstOrDefault(x => x.Length > 0 && !x.StartsWith('#'));
        if (first is null || !Regex.IsMatch(first, @"^(?:[a-z][a-z0-9+.-]*:)?//", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            var body = ParseImport(text);
            var count = (body[CoreKeys.Proxies] as JsonArray)?.Count ?? 0;
            return new ManualImportDraft(body, new ManualShareSummary(count, 0, [], decodedBase64));
        }
        var imported = new JsonArray();
        var warnings = new List<string>();
        var failures = new List<ProfileImportFailure>();
        var rejected = 0;
        long nodeBytes = 0;
        var budgetFailed = false;
        for (var index = 0; index < lines.Length; index++)
        {
            if (lines[index].Length == 0 || lines[index].StartsWith('#')) continue;
            try
            {
                foreach (var node in ParseShareLinks(lines[index], warnings.Add, ref nodeBytes, ref budgetFailed)) imported.Add(node);
            }
            catch (Exception ex) when (!budgetFailed && ex is InvalidDataException or FormatException or ArgumentException or JsonException)
            {
                rejected++;
                if (failures.Count < MaximumListedImportFailures) failures.Add(new ProfileImportFailure(index + 1, ex.Message));
            }
        }
        if (imported.Count == 0)
            throw new InvalidDataException(failures.Count > 0 ? L.F("Share line {0} is invalid", failures[0].LineNumber) + ": " + failures[0].Reason : L.T("Profile is empty or too large"));
        var configuration = NodeConfiguration(imported, true);
        if (Encoding.UTF8.GetByteCount(configuration.ToJsonString()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is too large"));
        return new ManualImportDraft(configuration, new ManualShareSummary(imported.Count, rejected, failures, decodedBase64))
        {
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
        };
    }
}
