/*
 * IClientDiagnostics records and flushes events, while IClientDiagnosticsSender ships a batch with
 * the device token and app version and reports success as a bool.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IClientDiagnostics : IDisposable
{
    /// <summary>
    /// Takes a provider rather than a token, so the current, possibly null, token can be read at
    /// each use.
    /// </summary>
    void Start(Func<string?> deviceTokenProvider);

    Task RecordAsync(
        string component,
        string severity,
        string eventCode,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken cancellationToken = default);

    Task FlushAsync(CancellationToken cancellationToken = default);
}

public interface IClientDiagnosticsSender
{
    Task<bool> SendAsync(
        string? deviceToken,
        string appVersion,
        IReadOnlyList<ClientDiagnosticEvent> events,
        CancellationToken cancellationToken);
}
