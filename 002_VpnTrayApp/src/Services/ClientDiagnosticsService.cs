/*
 * Collects diagnostic events in a shared ClientDiagnosticQueue through RecordAsync and sends them
 * in batches, either on a one-minute timer armed by Start or by a direct FlushAsync call. Each
 * flush sends a copy of the queue and removes only that copy once the sender reports success.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

/// <summary>
/// Queues the client's diagnostic events and sends them at an interval; an event leaves the queue
/// only once the server has taken it.
/// </summary>
public sealed class ClientDiagnosticsService : IClientDiagnostics
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly ClientDiagnosticQueue _queue;
    private readonly IClientDiagnosticsSender _sender;
    /// <summary>
    /// One slot, so a timer flush and a manual flush never send the same queued events at once.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Until Start is called, events are sent with a null device token.
    /// </summary>
    private Func<string?> _deviceTokenProvider = () => null;
    private Timer? _timer;

    public ClientDiagnosticsService(ClientDiagnosticQueue queue, IClientDiagnosticsSender sender)
    {
        _queue = queue;
        _sender = sender;
    }

    public void Start(Func<string?> deviceTokenProvider)
    {
        _deviceTokenProvider = deviceTokenProvider;
        // The `??=` means a second Start only swaps the token provider. The first tick comes one
        // minute after Start, then every minute.
        _timer ??= new Timer(_ => _ = FlushSafelyAsync(), null, Interval, Interval);
    }

    public Task RecordAsync(
        string component,
        string severity,
        string eventCode,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken cancellationToken = default)
    {
        return _queue.EnqueueAsync(
            ClientDiagnosticEvent.Create(component, severity, eventCode, message, details),
            cancellationToken);
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            var batch = _queue.Peek();
            if (batch.Count == 0)
            {
                return;
            }

            // An assembly with no version is reported as "0.0.0".
            var appVersion = typeof(ClientDiagnosticsService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            // A false result leaves the whole batch queued for the next flush.
            if (await _sender.SendAsync(_deviceTokenProvider(), appVersion, batch, cancellationToken))
            {
                _queue.Remove(batch);
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    public void Dispose()
    {
        // Events still queued when the timer is disposed are not flushed.
        _timer?.Dispose();
    }

    /// <summary>
    /// A failed send keeps the events for the next tick.
    /// </summary>
    private async Task FlushSafelyAsync()
    {
        // The timer discards this task, so any exception, including one from the sender, ends here
        // and the events stay queued.
        try
        {
            await FlushAsync();
        }
        catch (Exception)
        {
        }
    }
}
