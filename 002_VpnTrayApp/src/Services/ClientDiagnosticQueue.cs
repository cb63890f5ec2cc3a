using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

/// <summary>
/// Holds diagnostic events in memory, in the order they were queued, until they are sent.
/// </summary>
public sealed class ClientDiagnosticQueue
{
    private readonly List<ClientDiagnosticEvent> _events = [];

    public Task EnqueueAsync(ClientDiagnosticEvent clientDiagnosticEvent, CancellationToken cancellationToken)
    {
        lock (_events)
        {
            _events.Add(clientDiagnosticEvent);
        }

        return Task.CompletedTask;
    }

    public IReadOnlyList<ClientDiagnosticEvent> Peek()
    {
        lock (_events)
        {
            return _events.ToArray();
        }
    }

    /// <summary>
    /// Removes the given events, leaving any queued since they were read.
    /// </summary>
    public void Remove(IReadOnlyCollection<ClientDiagnosticEvent> sent)
    {
        lock (_events)
        {
            _events.RemoveAll(sent.Contains);
        }
    }
}
