/*
 * Positional records for one failure's diagnostics: interface settings, network stage snapshots
 * and a sanitized log tail.
 */
namespace VpnAgent.Service.Diagnostics;

public sealed record FailureDiagnosticSnapshot(
    string FailureId,
    string? ConfigFingerprint,
    string? DefaultInterface,
    bool? AutoDetectInterface,
    string? DiagnosticCode,
    int? ProcessId,
    IReadOnlyList<NetworkStageSnapshot> NetworkStages,
    IReadOnlyList<string> SanitizedLogTail);

/// <summary>
/// Per-attempt state that shares FailureId with the snapshot; BeforeStart holds the network stage
/// captured before start.
/// </summary>
public sealed record FailureDiagnosticAttempt(
    string FailureId,
    DateTimeOffset StartedAtUtc,
    string? ConfigFingerprint,
    string? DefaultInterface,
    bool? AutoDetectInterface,
    string EndpointAddressForLocalRouteLookup,
    NetworkStageSnapshot BeforeStart);
