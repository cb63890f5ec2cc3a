/*
 * Update contract exposing the current ClientUpdateState, raising StateChanged, with async
 * initialization and update checks.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IClientUpdateService
{
    event EventHandler? StateChanged;
    ClientUpdateState CurrentState { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}
