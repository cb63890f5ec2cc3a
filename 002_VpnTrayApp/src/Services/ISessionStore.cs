using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface ISessionStore
{
    /// <summary>
    /// Nullable despite its name, so callers must handle a missing device id.
    /// </summary>
    Task<string?> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken);
    Task<ClientSession?> LoadSessionAsync(CancellationToken cancellationToken);
    Task SaveSessionAsync(ClientSession session, CancellationToken cancellationToken);
    Task ClearSessionAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Pending requests are stored and cleared apart from the session.
    /// </summary>
    Task<PendingAccessRequest?> LoadPendingAccessRequestAsync(CancellationToken cancellationToken);
    Task SavePendingAccessRequestAsync(PendingAccessRequest request, CancellationToken cancellationToken);
    Task ClearPendingAccessRequestAsync(CancellationToken cancellationToken);
}
