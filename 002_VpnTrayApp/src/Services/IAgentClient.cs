/*
 * Contract for the background agent: status, connect and disconnect each return the resulting
 * runtime status, and failure diagnostics come back as a snapshot.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IAgentClient
{
    Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<AgentRuntimeStatus> ConnectAsync(string configPayload, CancellationToken cancellationToken = default);
    Task<AgentRuntimeStatus> DisconnectAsync(CancellationToken cancellationToken = default);
    Task<AgentFailureDiagnosticSnapshot> GetFailureDiagnosticsAsync(CancellationToken cancellationToken = default);
}
