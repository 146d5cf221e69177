/*
 * Handles three kinds of client request: editing a stored profile's nodes and chains, setting
 * folder-sync preferences, and running geo-resource updates in order. EditConfigurationAsync only
 * reloads the editor for non-saving actions. For saving actions it builds an edited StoredProfile,
 * commits it through CommitProfileEditAsync, reloads the editor, posts a notice and, for node
 * actions, reapplies node selection. TryHandleFolderSyncAsync saves preferences before publishing
 * the new snapshot. UpdateGeoResourcesCoreAsync registers each request in geoOperations under
 * disposalLock so that a mutating request waits for every operation registered before it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HtmlAgilityPack;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    async Task EditConfigurationAsync(ClientRequest request, CancellationToken ct)
    {
        // SaveProfileChains saves but is not a node action, so it skips the node-selection step at
        // the end.
        var nodeAction = request.Action is ClientAction.LoadEditableNodes or ClientAction.EditNode or ClientAction.SaveNode or ClientAction.DeleteNode;
        var saving = request.Action is ClientAction.SaveNode or ClientAction.DeleteNode or ClientAction.SaveProfileChains;
        var profile = EditingProfile(request, nodeAction, saving);
        // Any action that is not a save or delete only reloads the editor and changes nothing.
        if (!saving)
        {
            LoadConfigurationEditor(profile, nodeAction);
            return;
        }
        // Node selections are loaded before Snapshot.Nodes is read for affectedGroups below.
        await LoadNodeSelectionsAsync(false, ct);
        string? oldName = null;
        if (nodeAction)
        {
            oldName = request.Text;
        }
        // Groups are captured before the edit, so a renamed or deleted node's groups can still be
        // passed on; two nodes named "A" in group "G1" yield just ["G1"].
        var affectedGroups = nodeAction && !string.IsNullOrEmpty(oldName)
            ? Snapshot.Nodes.Where(n => n.Name == oldName).Select(n => n.Group).Distinct().ToArray()
            : Array.Empty<string>();
        var configuration = ProfilePreparation.ParseImport(profile.Content);
        StoredProfile edited;
        if (request.Action == ClientAction.SaveProfileChains)
        {
            var json = request.Text ?? baa.dli.zt();
            // The limit is counted in UTF-8 bytes, not chars: 16 * 1024 * 1024 = 16,777,216, so
            // ten million two-byte characters (20,000,000 bytes) are rejected.
            if (Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024)
            {
                throw new InvalidDataException(L.T(baa.dli.BFl()));
            }
            // Disallow turns any unknown JSON property into a deserialization error, and a literal
            // null document throws through the ?? branch.
            var chains = JsonSerializer.Deserialize<ProfileChainItem[]>(json,
                    new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException(L.T(baa.dli.BFM()));
            if (chains.Any(x => x is null || x.EntryName is null || x.ExitName is null || x.ExitNodeJson is null))
            {
                throw new InvalidDataException(L.T(baa.dli.abl()));
            }
            // Client-supplied Status is overwritten on every chain, so only ApplyChains decides a
            // chain's status.
            var clean = chains.Select(x => x with { Status = baa.dli.x() }).ToArray();
            var source = ChainEditorSource(profile);
            var inventory = ChainEditorInventory(profile, source);
            // Applying the stored chains to the same source and inventory gives the baseline of
            // rules that already existed.
            var previous = ConfigurationEditing.ApplyChains(source, profile.Chains, false, inventory).Rules;
            var result = ConfigurationEditing.ApplyChains(source, clean, false, inventory);
            if (Encoding.UTF8.GetByteCount(result.Configuration.ToJsonString()) > 16 * 1024 * 1024)
            {
                throw new InvalidDataException(L.T(baa.dli.BFm()));
            }
            // Rules are paired with clean by index. An enabled chain whose status has the checked
            // prefix is rejected only if no previous rule has the same entry and exit names, so an
            // existing chain keeps saving while a new one fails.
            for (var i = 0; i < clean.Length; i++)
            {
                if (clean[i].IsEnabled && result.Rules[i].Status.StartsWith(baa.dli.BdW(), StringComparison.Ordinal))
                {
                    if (!previous.Any(x => x.EntryName == clean[i].EntryName && x.ExitName == clean[i].ExitName))
                    {
                        throw new InvalidDataException(result.Rules[i].Status);
                    }
                }
            }
            // Chain saves leave Content as it was and replace only Chains and UpdatedAt.
            edited = profile with { Chains = clean, UpdatedAt = DateTimeOffset.UtcNow };
        }
        else
        {
            var updated = request.Action == ClientAction.SaveNode
                ? ConfigurationEditing.SaveNode(configuration, request.Text, request.SecondaryText ?? baa.dli.x())
                : ConfigurationEditing.DeleteNode(configuration, request.Text ?? baa.dli.x());
            // The new name is read from the submitted node JSON, not from request.Text, which
            // holds the old name.
            var newName = request.Action == ClientAction.SaveNode
                ? ConfigurationEditing.Text(ConfigurationEditing.ParseNode(request.SecondaryText ?? baa.dli.x()), baa.dli.Og())
                : null;
            // Chains that reference the old name are renamed: with old "A" and new "B", chain A→C
            // becomes B→C. This is skipped on delete (newName is null) or when there is no old
            // name.
            edited = profile with
            {
                Content = updated.ToJsonString(),
                UpdatedAt = DateTimeOffset.UtcNow,
                Chains = newName is null || string.IsNullOrEmpty(request.Text)
                    ? profile.Chains
                    : profile.Chains.Select(c => c with
                    {
                        EntryName = c.EntryName == request.Text ? newName : c.EntryName,
                        ExitName = c.ExitName == request.Text ? newName : c.ExitName
                    }).ToArray()
            };
        }
        // The commit comes before the reload, so the editor shows the saved profile, and the
        // returned warnings are appended to the notice.
        var warnings = await CommitProfileEditAsync(profile, edited, ct);
        LoadConfigurationEditor(edited, nodeAction);
        Set(Snapshot with
        {
            Notice = WithFieldWarnings(request.Action == ClientAction.SaveProfileChains
                ? L.T(baa.dli.BFn())
                : L.T(baa.dli.BFN()), warnings)
        }, false);
        if (nodeAction)
        {
            // This gets the old name, the new name (null on delete) and the groups captured before
            // the edit.
            await ApplyExplicitNodeSelectionAsync(profile, request.Text ?? baa.dli.x(),
                request.Action == ClientAction.SaveNode
                    ? ConfigurationEditing.Text(ConfigurationEditing.ParseNode(request.SecondaryText ?? baa.dli.x()), baa.dli.Og())
                    : null,
                affectedGroups, ct);
        }
    }

    async Task<bool> TryHandleFolderSyncAsync(ClientRequest request, CancellationToken ct)
    {
        // Both folder actions throw until loaded is set.
        if (request.Action is ClientAction.SetFolderSyncDirectory or ClientAction.SetFolderSyncOptions && !loaded)
        {
            throw new InvalidOperationException(baa.dli.BFU());
        }
        if (request.Action == ClientAction.SetFolderSyncDirectory)
        {
            // Blank text clears the folder, and setting a directory always switches automatic sync
            // off.
            var folder = string.IsNullOrWhiteSpace(request.Text) ? baa.dli.x() : FolderSyncStore.CheckedFolder(request.Text);
            var next = Snapshot with
            {
                Settings = Snapshot.Settings with { FolderSyncPath = folder, FolderSyncAutomatic = false },
                FolderSyncStatus = folder.Length == 0 ? baa.dli.BFV() : baa.dli.BFu()
            };
            // Preferences are saved before Set, so a failed save leaves the snapshot unchanged.
            await SavePreferencesAsync(ct, null, next, null, null);
            Set(next, false);
            return true;
        }
        if (request.Action == ClientAction.SetFolderSyncOptions)
        {
            var options = request.FolderSyncOptions ?? throw new InvalidOperationException(baa.dli.BFv());
            // Automatic sync needs a folder that is already set.
            if (options.Automatic && Snapshot.Settings.FolderSyncPath.Length == 0)
            {
                throw new InvalidOperationException(baa.dli.BFW());
            }
            var next = Snapshot with
            {
                Settings = Snapshot.Settings with
                {
                    FolderSyncAutomatic = options.Automatic,
                    FolderSyncIncludesSettings = options.IncludeSettings
                },
                FolderSyncStatus = options.Automatic ? baa.dli.BFX() : baa.dli.BFw()
            };
            await SavePreferencesAsync(ct, null, next, null, null);
            Set(next, false);
            return true;
        }
        // False tells the caller the request was not a folder-sync action.
        return false;
    }

    async Task UpdateGeoResourcesCoreAsync(ClientRequest request, CancellationToken caller)
    {
        if (IsGeoMutation(request.Action))
        {
            CancelGeoChange();
        }
        // Both intent values are read before any waiting and passed to HandleRequestAsync as the
        // expected values.
        var expectedIntent = Interlocked.Read(in geoIntent);
        var expectedAuth = Volatile.Read(in authenticationIntent);
        // RunContinuationsAsynchronously keeps waiters' continuations from running inline when
        // TrySetResult is called inside the lock.
        var operation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (disposalLock)
        {
            ObjectDisposedException.ThrowIf(disposing, this);
            // Only mutations wait, on a copy of every operation registered earlier; reads start at
            // once.
            previous = IsGeoMutation(request.Action) ? Task.WhenAll(geoOperations.ToArray()) : Task.CompletedTask;
            geoOperations.Add(operation.Task);
        }
        try
        {
            // WaitAsync lets the caller stop waiting without cancelling the earlier operations.
            await previous.WaitAsync(caller);
            await HandleRequestAsync(request, null, expectedIntent, expectedAuth, false, caller);
        }
        finally
        {
            // The operation is removed and completed even on failure or cancellation, so later
            // mutations are never left waiting on it.
            lock (disposalLock)
            {
                geoOperations.Remove(operation.Task);
                operation.TrySetResult();
            }
        }
    }
}
