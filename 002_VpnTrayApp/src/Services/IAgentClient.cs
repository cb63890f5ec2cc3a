using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IAgentClient
{
    Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Connect and disconnect return the same status type as GetStatusAsync.
    /// </summary>
    Task<AgentRuntimeStatus> ConnectAsync(string configPayload, CancellationToken cancellationToken);
    Task<AgentRuntimeStatus> DisconnectAsync(CancellationToken cancellationToken);
    Task<AgentFailureDiagnosticSnapshot> GetFailureDiagnosticsAsync(CancellationToken cancellationToken);
}
