using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;
namespace Dordator.Client.Runtime;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
  public async Task EnsureManagedFreshAsync(StoredProfile profile, CancellationToken ct)
  {
    if (profile.IsManaged)
    {
      var authentication = CaptureAuthentication(backend ?? throw new InvalidOperationException(baa.dli.awk()));
      var generation = connectionGeneration;
      var selected = Snapshot.ProfileId;
      // This runs before and after each await, so a refresh cannot apply to a connection
      // generation, selected profile or login that changed meanwhile.
      void Verify() { CheckAuthentication(authentication, ct); if (connectionGeneration != generation || Snapshot.ProfileId != selected) throw new InvalidOperationException(baa.dli.BFB()); }
      Verify();
      var current = managedAccess;
      if (current is not null && current.Subscription.Id != ManagedClient.SubscriptionId(current.Account.Email)) throw new BackendException(BackendErrorKind.IdentityMismatch, baa.dli.BFC());
      // A fresh proof needs no network round trip.
      if (current?.Fresh(accessClock(), backend?.ConfirmedServerDate) == true) { RequireManagedWorkspaceAccess(profile); return; }
      // A proof whose check is recent and that has no block reason lets a failed refresh be
      // tolerated instead of aborting.
      var recentlyVerified = current?.Checked.ProgressKnown(accessClock()) == true && current.Blocked(accessClock(), backend?.ConfirmedServerDate) is null;
      // An ordinary stale proof may be used without blocking startup. An
      // expired cached credential receives a longer bounded refresh.
      var cachedExpired = current?.Expired(accessClock(), backend?.ConfirmedServerDate) == true;
      // Expired cached credentials get 8 seconds to refresh; an ordinary stale proof gets 3.
      if (!await RefreshAccessBeforeDeadlineAsync(TimeSpan.FromSeconds(cachedExpired ? 8 : 3), Verify, ct))
      {
        if (!recentlyVerified) throw new InvalidOperationException(current?.Blocked(accessClock(), backend?.ConfirmedServerDate) ?? baa.dli.BFc());
      }
      else if (!recentlyVerified)
      {
        // The field is read once into a local so the checks below all see the same snapshot.
        ManagedAccessSnapshot?[] observed = [managedAccess];
        var refreshed = observed[0];
        if (refreshed is not null && !refreshed.Account.Banned && refreshed.Expired(accessClock(), backend?.ConfirmedServerDate))
        {
          // The first access proof may have landed at the expiry boundary.
          // One bounded post-proof read may clear that boundary.
          await RefreshAccessBeforeDeadlineAsync(TimeSpan.FromSeconds(8), Verify, ct);
        }
      }
      Verify();
      RequireManagedWorkspaceAccess(profile);
      // Even after all refresh paths, the account must be ready and a proof must exist before the
      // profile is used.
      if (!Snapshot.IsAccountReady || managedAccess is null) throw new InvalidOperationException(baa.dli.BFD());
    }
  }
  private async Task LoadNodeSelectionsAsync(bool repairAtStartup, CancellationToken ct)
  {
    // Settings load only once; later calls keep any changes made in memory.
    if (nodeSelectionsLoaded) return;
    Preferences? preferences = repairAtStartup ? await ReadStartupPreferencesAsync(ct) : await ReadPreferencesAsync(Path.Combine(PreferencesDirectory, SettingsFile), ct);
    ClientSettings settings = preferences?.Settings ?? new();
    savedLatencySettings = new(settings.TestUrl, settings.TestTimeoutMs);
    latencyHistoryAfter = preferences?.LatencyHistoryAfter ?? default;
    Dictionary<string, string>? preferred = preferences?.NodeSelections;
    // The saved map is copied with ordinal comparison, so key lookups stay exact whatever comparer
    // the deserialized map used.
    nodeSelections = preferred is null ? new(StringComparer.Ordinal) : new(preferred, StringComparer.Ordinal);
    nodeSelectionsLoaded = true;
  }
}
