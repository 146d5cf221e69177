/*
 * Defines the controller the client UI drives: a snapshot with a Changed event, plus async
 * initialize, refresh, request, node and action-read calls, with async disposal. By default,
 * refreshing TUN service status does nothing and announcements come from the snapshot without
 * fetching.
 */
namespace Dordator.Client.UI;

public interface IClientController : IAsyncDisposable
{
    ClientSnapshot Snapshot { get; }
    event EventHandler? Changed;
    /// <summary>Loads profiles and settings and creates the backend; the client's start runs it once.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task ExecuteAsync(ClientRequest request, CancellationToken cancellationToken = default);
    Task<NodeGroupState> RefreshNodesAsync(CancellationToken cancellationToken = default);
    Task<System.Text.Json.JsonElement> ReadActionAsync(long actionId, CancellationToken cancellationToken = default);
    Task RefreshTunServiceStatusAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    Task<IReadOnlyList<AnnouncementItem>> FetchAnnouncementsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Snapshot.Announcements);
}
