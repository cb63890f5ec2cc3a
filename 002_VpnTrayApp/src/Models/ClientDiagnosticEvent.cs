/*
 * Immutable diagnostic event; Create stamps a new Guid and the current UTC time, so callers supply
 * only component, severity, code, message and optional details.
 */
namespace VpnTrayApp.Models;

public sealed record ClientDiagnosticEvent(
    Guid Id,
    DateTime OccurredAtUtc,
    string Component,
    string Severity,
    string EventCode,
    string Message,
    IReadOnlyDictionary<string, string>? Details
)
{
    /// <summary>
    /// Details defaults to null and is stored as given, not replaced with an empty dictionary.
    /// </summary>
    public static ClientDiagnosticEvent Create(
        string component,
        string severity,
        string eventCode,
        string safeMessage,
        IReadOnlyDictionary<string, string>? details = null)
    {
        return new ClientDiagnosticEvent(
            Guid.NewGuid(),
            DateTime.UtcNow,
            component,
            severity,
            eventCode,
            safeMessage,
            details);
    }
}
