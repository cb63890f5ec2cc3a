/*
 * Async load and save of ClientSettings; a load may yield null, so callers need a fallback.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IClientSettingsStore
{
    Task<ClientSettings?> LoadSettingsAsync(CancellationToken cancellationToken);
    Task SaveSettingsAsync(ClientSettings settings, CancellationToken cancellationToken);
}
