/*
 * Immutable pair of the Automatic and IncludeSettings flags, compared by value.
 */
namespace Dordator.Client.UI;

public sealed record FolderSyncOptions(bool Automatic, bool IncludeSettings);
