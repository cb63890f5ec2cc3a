/*
 * Turns an agent failure snapshot into a bounded batch of client diagnostic events, puts them on
 * the shared queue, and then asks the optional client diagnostics to flush. PublishAsync holds a
 * one-slot semaphore while it checks and records the last published failure id, so concurrent
 * calls with the same id enqueue one batch. MapEvents builds the batch in a fixed order: one
 * summary, then for each network stage a snapshot followed by its adapters, then the log tail.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class FailureDiagnosticsPublisher : IFailureDiagnosticsPublisher
{
    /// <summary>
    /// These caps bound a batch to at most 1 summary + 3 stages + 3×8 adapters + 20 log lines = 48
    /// events.
    /// </summary>
    private const int MaximumNetworkStages = 3;
    private const int MaximumAdaptersPerStage = 8;
    private const int MaximumTailLines = 20;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ClientDiagnosticQueue _queue;
    private readonly IClientDiagnostics? _clientDiagnostics;
    /// <summary>
    /// Only the most recent id is remembered, so the sequence A, B, A publishes A twice.
    /// </summary>
    private string? _lastPublishedFailureId;

    public FailureDiagnosticsPublisher(ClientDiagnosticQueue queue, IClientDiagnostics? clientDiagnostics = null)
    {
        _queue = queue;
        _clientDiagnostics = clientDiagnostics;
    }

    public async Task PublishAsync(AgentFailureDiagnosticSnapshot snapshot, CancellationToken cancellationToken)
    {
        // A blank id can't be deduplicated, so such snapshots are dropped without enqueuing
        // anything.
        if (string.IsNullOrWhiteSpace(snapshot.FailureId))
        {
            return;
        }

        // WaitAsync sits outside the try, so Release runs only after the slot was actually taken.
        // A cancelled wait throws without releasing.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (string.Equals(_lastPublishedFailureId, snapshot.FailureId, StringComparison.Ordinal))
            {
                return;
            }

            foreach (var clientDiagnosticEvent in MapEvents(snapshot))
            {
                await _queue.EnqueueAsync(clientDiagnosticEvent, cancellationToken);
            }

            // The id is recorded only after every event was enqueued. If an enqueue throws, the id
            // stays unrecorded and a later call with it publishes again.
            _lastPublishedFailureId = snapshot.FailureId;
        }
        finally
        {
            _gate.Release();
        }

        // Reached only when a new batch was enqueued, because the early returns skip it. It runs
        // outside the gate, so a slow flush doesn't hold up other publishers.
        if (_clientDiagnostics is not null)
        {
            await _clientDiagnostics.FlushAsync(cancellationToken);
        }
    }

    private static IReadOnlyList<ClientDiagnosticEvent> MapEvents(AgentFailureDiagnosticSnapshot snapshot)
    {
        var events = new List<ClientDiagnosticEvent>
        {
            ClientDiagnosticEvent.Create(
                component: "agent",
                severity: "error",
                eventCode: "failure_summary",
                safeMessage: "VPN failure diagnostic summary.",
                details: CreateSummaryDetails(snapshot))
        };

        foreach (var stage in snapshot.NetworkStages.Take(MaximumNetworkStages))
        {
            events.Add(ClientDiagnosticEvent.Create(
                component: "network",
                severity: "error",
                eventCode: "network_snapshot",
                safeMessage: "Network state captured for VPN failure.",
                details: CreateStageDetails(snapshot.FailureId, stage)));

            foreach (var adapter in stage.ActiveAdapters.Take(MaximumAdaptersPerStage))
            {
                events.Add(ClientDiagnosticEvent.Create(
                    component: "network",
                    severity: "info",
                    eventCode: "network_adapter",
                    safeMessage: "Active network adapter captured for VPN failure.",
                    details: CreateAdapterDetails(snapshot.FailureId, stage.Stage, adapter)));
            }
        }

        var logLineNumber = 0;
        // Blank lines are skipped before the cap, so up to 20 non-blank lines are kept.
        // logLineNumber counts kept lines from 1, not positions in the original tail.
        foreach (var line in snapshot.SanitizedLogTail.Where(line => !string.IsNullOrWhiteSpace(line)).Take(MaximumTailLines))
        {
            logLineNumber++;
            // Each message is cut to its first 500 characters; for example, a 650-character line
            // keeps 500.
            events.Add(ClientDiagnosticEvent.Create(
                component: "agent",
                severity: "error",
                eventCode: "agent_log_tail",
                safeMessage: line.Length <= 500 ? line : line[..500],
                details: new Dictionary<string, string>
                {
                    ["failureId"] = snapshot.FailureId,
                    ["logLineNumber"] = logLineNumber.ToString(),
                    ["source"] = "agent"
                }));
        }

        return events;
    }

    private static IReadOnlyDictionary<string, string> CreateSummaryDetails(AgentFailureDiagnosticSnapshot snapshot)
    {
        var details = new Dictionary<string, string>
        {
            ["failureId"] = snapshot.FailureId,
            ["configFingerprint"] = snapshot.ConfigFingerprint,
            ["diagnosticCode"] = snapshot.DiagnosticCode,
            ["source"] = "agent"
        };

        // Optional fields are added only when present, so consumers must treat these keys as
        // possibly absent.
        if (!string.IsNullOrWhiteSpace(snapshot.DefaultInterface))
        {
            details["defaultInterface"] = snapshot.DefaultInterface!;
        }

        if (snapshot.AutoDetectInterface.HasValue)
        {
            details["autoDetectInterface"] = snapshot.AutoDetectInterface.Value ? "true" : "false";
        }

        if (snapshot.ProcessId.HasValue)
        {
            details["processId"] = snapshot.ProcessId.Value.ToString();
        }

        return details;
    }

    private static IReadOnlyDictionary<string, string> CreateStageDetails(string failureId, AgentNetworkStageSnapshot stage)
    {
        // activeAdapterCount reports the capped count, so a stage with 12 adapters says 8,
        // matching the adapter events actually emitted.
        var details = new Dictionary<string, string>
        {
            ["failureId"] = failureId,
            ["snapshotStage"] = stage.Stage,
            ["activeAdapterCount"] = Math.Min(stage.ActiveAdapters.Count, MaximumAdaptersPerStage).ToString(),
            ["source"] = "agent"
        };

        if (!string.IsNullOrWhiteSpace(stage.BestInterfaceName))
        {
            details["interfaceName"] = stage.BestInterfaceName!;
        }

        if (stage.BestInterfaceIndex.HasValue)
        {
            details["interfaceIndex"] = stage.BestInterfaceIndex.Value.ToString();
        }

        return details;
    }

    private static IReadOnlyDictionary<string, string> CreateAdapterDetails(
        string failureId,
        string stage,
        AgentNetworkAdapterSnapshot adapter)
    {
        return new Dictionary<string, string>
        {
            ["failureId"] = failureId,
            ["snapshotStage"] = stage,
            ["interfaceName"] = adapter.Name,
            ["interfaceIndex"] = adapter.Ipv4InterfaceIndex.ToString(),
            ["interfaceType"] = adapter.InterfaceType,
            ["interfaceStatus"] = adapter.Status,
            ["gatewayPresent"] = adapter.HasGateway ? "true" : "false",
            ["source"] = "agent"
        };
    }
}
