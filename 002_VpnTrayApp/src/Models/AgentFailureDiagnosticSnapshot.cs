/*
 * Immutable failure snapshot: nullable identifying fields plus a list of network stages, each
 * holding its best interface and its active adapters, and a list of log lines.
 */
namespace VpnTrayApp.Models;

public sealed record AgentFailureDiagnosticSnapshot(
    string? FailureId,
    string? ConfigFingerprint,
    string? DefaultInterface,
    bool? AutoDetectInterface,
    string? DiagnosticCode,
    int? ProcessId,
    IReadOnlyList<AgentNetworkStageSnapshot> NetworkStages,
    IReadOnlyList<string> SanitizedLogTail);

/// <summary>
/// The best interface index is nullable, but each adapter's IPv4 index is always present.
/// </summary>
public sealed record AgentNetworkStageSnapshot(
    string Stage,
    string BestInterfaceName,
    int? BestInterfaceIndex,
    IReadOnlyList<AgentNetworkAdapterSnapshot> ActiveAdapters);

public sealed record AgentNetworkAdapterSnapshot(
    string Name,
    int Ipv4InterfaceIndex,
    string InterfaceType,
    string Status,
    bool HasGateway);
