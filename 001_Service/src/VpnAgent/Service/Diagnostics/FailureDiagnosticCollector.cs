/*
 * Gathers what is known about a failed start attempt and keeps the latest result for readers.
 * BeginAttempt reads and analyzes the config and takes the "before_start" network snapshot.
 * Callers then take further snapshots through CaptureNetwork and pass the attempt to
 * CompleteFailure. CompleteFailure adds sanitized log lines written since the start and publishes
 * the snapshot that GetLatestSnapshot returns.
 */
using System.Threading;

namespace VpnAgent.Service.Diagnostics;

public sealed class FailureDiagnosticCollector : IFailureDiagnosticCollector, IFailureDiagnosticSnapshotProvider
{
    private const int MaximumTailLines = 20;

    private readonly ConfigDiagnosticsAnalyzer _configAnalyzer;
    private readonly FailureLogSanitizer _logSanitizer;
    private readonly INetworkSnapshotProvider _networkSnapshotProvider;
    private readonly IFailureLogTailSource _logTailSource;
    private FailureDiagnosticSnapshot? _latestSnapshot;

    public FailureDiagnosticCollector(
        ConfigDiagnosticsAnalyzer configAnalyzer,
        FailureLogSanitizer logSanitizer,
        INetworkSnapshotProvider networkSnapshotProvider,
        IFailureLogTailSource logTailSource)
    {
        _configAnalyzer = configAnalyzer;
        _logSanitizer = logSanitizer;
        _networkSnapshotProvider = networkSnapshotProvider;
        _logTailSource = logTailSource;
    }

    public FailureDiagnosticAttempt BeginAttempt(string configPath)
    {
        // Taken before the config is read, so log lines written during analysis and the first
        // capture count toward this attempt.
        var startedAtUtc = DateTimeOffset.UtcNow;
        var configJson = File.ReadAllText(configPath);
        var config = _configAnalyzer.Analyze(configJson);
        // Empty when the config has no wireguard peer address or isn't valid JSON; in the second
        // case the fingerprint is empty too.
        var endpointAddress = config.EndpointAddressForLocalRouteLookup ?? string.Empty;
        var beforeStart = _networkSnapshotProvider.Capture("before_start", endpointAddress);

        return new FailureDiagnosticAttempt(
            Guid.NewGuid().ToString("N"),
            startedAtUtc,
            config.FingerprintSha256,
            config.DefaultInterface,
            config.AutoDetectInterface,
            endpointAddress,
            beforeStart);
    }

    public NetworkStageSnapshot CaptureNetwork(FailureDiagnosticAttempt attempt, string stage)
    {
        return _networkSnapshotProvider.Capture(stage, attempt.EndpointAddressForLocalRouteLookup);
    }

    public FailureDiagnosticSnapshot CompleteFailure(
        FailureDiagnosticAttempt attempt,
        string diagnosticCode,
        int? processId,
        NetworkStageSnapshot beforeStop,
        NetworkStageSnapshot afterStop)
    {
        // Sanitizing can blank lines after the last 20 candidates are taken, and earlier lines
        // aren't pulled in to refill: 3 blank lines among those 20 leave 17.
        var tailLines = _logTailSource.ReadSince(attempt.StartedAtUtc)
            .TakeLast(MaximumTailLines)
            .Select(_logSanitizer.Sanitize)
            .Where(static line => !string.IsNullOrWhiteSpace(line))
            .Take(MaximumTailLines)
            .ToArray();

        var snapshot = new FailureDiagnosticSnapshot(
            attempt.FailureId,
            attempt.ConfigFingerprint,
            attempt.DefaultInterface,
            attempt.AutoDetectInterface,
            diagnosticCode,
            processId,
            [attempt.BeforeStart, beforeStop, afterStop],
            tailLines);

        // The volatile write lets another thread calling GetLatestSnapshot see the finished
        // record; each completed failure replaces the one before.
        Volatile.Write(ref _latestSnapshot, snapshot);
        return snapshot;
    }

    public FailureDiagnosticSnapshot? GetLatestSnapshot()
    {
        return Volatile.Read(ref _latestSnapshot);
    }
}
