/*
 * Publishes an agent failure diagnostic snapshot asynchronously, with optional cancellation.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IFailureDiagnosticsPublisher
{
    Task PublishAsync(AgentFailureDiagnosticSnapshot snapshot, CancellationToken cancellationToken = default);
}
