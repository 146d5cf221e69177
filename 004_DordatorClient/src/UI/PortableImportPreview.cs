/*
 * Immutable import preview; record equality compares its two lists by reference, not by their
 * contents.
 */
using System.Collections.Generic;

namespace Dordator.Client.UI;

public sealed record PortableImportPreview(
    string Ticket,
    string FileName,
    bool ReplacesProfiles,
    int AddedCount,
    int ConflictCount,
    int ExcludedManagedCount,
    IReadOnlyList<string> ProfileNames,
    IReadOnlyList<string> Warnings);
