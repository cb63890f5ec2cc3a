namespace VpnAgent.Service.Diagnostics;

public interface IFailureDiagnosticCollector
{
    FailureDiagnosticAttempt BeginAttempt(string configPath);

    NetworkStageSnapshot CaptureNetwork(FailureDiagnosticAttempt attempt, string stage);

    FailureDiagnosticSnapshot CompleteFailure(
        FailureDiagnosticAttempt attempt,
        string diagnosticCode,
        int? processId,
        NetworkStageSnapshot beforeStop,
        NetworkStageSnapshot afterStop);
}

public interface IFailureDiagnosticSnapshotProvider
{
    FailureDiagnosticSnapshot? GetLatestSnapshot();
}
