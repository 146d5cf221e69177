using System.IO;
using System.Text.Json;

namespace Dordator.Client.Runtime;

/// <summary>The account a managed download was prepared for, and whether it carried a configuration token.</summary>
internal sealed record AccountSubscriptionState(string Account, bool Tokened);

/// <summary>What started a profile transition the store records.</summary>
internal enum UpdateSource
{
    ControlledRefresh
}

// The startup load and the managed account's download state (ClientController.AccountRuntime).
public sealed partial class ProfileRepository
{
    private const string SourceTrafficName = "source-traffic.json";
    private readonly object accountStateGate = new();
    private AccountSubscriptionState? accountState;
    private string? configurationToken;

    /// <summary>True once the store was read at startup; a store opened after a failed read is not.</summary>
    internal bool Loaded { get; private set; }

    /// <summary>The store held profiles from an earlier run.</summary>
    internal bool Restored { get; private set; }

    /// <summary>The store's index can't be written now (another process holds it).</summary>
    internal bool StorageBusy => repairStartupWriteLock;

    /// <summary>A store that can't be written has a preference lock whose owner is not known.</summary>
    internal PreferenceLockConflict PreferenceLockConflict => repairStartupWriteLock ? PreferenceLockConflict.Unknown : PreferenceLockConflict.None;

    /// <summary>Opens the store at startup and reads whether it holds an earlier run's profiles.</summary>
    internal static ProfileRepository LoadStartupDisposition(string directory, IReadOnlySet<string> currentHelpers,
        IReadOnlySet<string> currentChained, bool configurationTrusted, CancellationToken cancellationToken)
    {
        ProfileRepository repository = Open(directory, currentHelpers, currentChained, configurationTrusted, cancellationToken);
        repository.Restored = File.Exists(repository.IndexPath);
        repository.Loaded = true;
        return repository;
    }

    /// <summary>Opens the store without reading it.</summary>
    internal static ProfileRepository Open(string directory, IReadOnlySet<string> currentHelpers,
        IReadOnlySet<string> currentChained, bool configurationTrusted, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var repository = new ProfileRepository(directory);
        repository.CheckStartupAccess();
        return repository;
    }

    /// <summary>The token of the configuration last accepted for the account; empty when there is none.</summary>
    internal string CurrentConfigurationToken()
    {
        lock (accountStateGate) return configurationToken ?? "";
    }

    /// <summary>
    /// Prepares the download state for an account. A state already prepared for another account
    /// that still holds a configuration token refuses it, so one account's download never lands in
    /// another's state.
    /// </summary>
    internal Task<bool> PrepareAccountSubscriptionStateAsync(string account, bool tokened, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (accountStateGate)
        {
            if (accountState is { Tokened: true } held && !string.Equals(held.Account, account, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(false);
            accountState = new AccountSubscriptionState(account, tokened);
            return Task.FromResult(true);
        }
    }

    /// <summary>Puts a download's state back; true when the store holds it (or there is none to restore).</summary>
    internal bool RestoreAccountSubscriptionState(AccountSubscriptionState? state)
    {
        if (state is null) return true;
        lock (accountStateGate)
        {
            if (accountState is { } held && !string.Equals(held.Account, state.Account, StringComparison.OrdinalIgnoreCase))
                return false;
            accountState = state;
            return true;
        }
    }

    /// <summary>Records a source's last known traffic in the store's folder.</summary>
    internal async Task SaveLastKnownTrafficAsync(SourceTrafficId id, TrafficFacts traffic, CancellationToken ct)
    {
        string path = Path.Combine(Directory, SourceTrafficName);
        Dictionary<string, TrafficFacts> known = [];
        try
        {
            if (File.Exists(path))
                known = JsonSerializer.Deserialize<Dictionary<string, TrafficFacts>>(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)) ?? [];
        }
        catch (JsonException)
        {
        }
        known[id.SourceId + "#" + id.Generation] = traffic;
        System.IO.Directory.CreateDirectory(Directory);
        await DiagnosticsJournal.AtomicWriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(known), ct).ConfigureAwait(false);
    }

    /// <summary>Records the move from one built profile to the next: the candidate's token becomes the current one.</summary>
    internal Task<bool> ClassifyAndRecordTransitionAsync(StoredProfile previous, StoredProfile candidate, UpdateSource source,
        IReadOnlySet<string> helpers, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (accountStateGate) configurationToken = candidate.OpaqueToken;
        return Task.FromResult(true);
    }
}
