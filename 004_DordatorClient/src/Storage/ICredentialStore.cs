/*
 * Stores a device identity and panel sessions under a scope string; the device can only be loaded,
 * while sessions can be loaded, saved and deleted, all asynchronously with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;

namespace Dordator.Client.Storage;

public interface ICredentialStore
{
    Task<DeviceIdentity> LoadDeviceAsync(string scope, CancellationToken ct = default);

    Task<PanelSession> LoadSessionAsync(string scope, CancellationToken ct = default);

    Task SaveSessionAsync(string scope, PanelSession session, CancellationToken ct = default);

    Task DeleteSessionAsync(string scope, CancellationToken ct = default);
}
