/*
 * Persists device state in two separate slots, the client session and a pending access request,
 * each with load, save and clear, plus a device id fetched or generated on demand.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface ISessionStore
{
    Task<string?> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken = default);
    Task<ClientSession?> LoadSessionAsync(CancellationToken cancellationToken = default);
    Task SaveSessionAsync(ClientSession session, CancellationToken cancellationToken = default);
    Task ClearSessionAsync(CancellationToken cancellationToken = default);
    Task<PendingAccessRequest?> LoadPendingAccessRequestAsync(CancellationToken cancellationToken = default);
    Task SavePendingAccessRequestAsync(PendingAccessRequest request, CancellationToken cancellationToken = default);
    Task ClearPendingAccessRequestAsync(CancellationToken cancellationToken = default);
}
