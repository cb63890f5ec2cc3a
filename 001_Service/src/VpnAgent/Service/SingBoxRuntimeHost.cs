using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using VpnAgent.Service.Diagnostics;
using VpnAgent.Service.Tunnel;

namespace VpnAgent.Service;

public interface IRuntimeStatusProvider
{
    RuntimeStatus GetStatus();
}

/// <summary>
/// The status the pipe returns: the JSON that the tray reads as AgentRuntimeStatus.
/// </summary>
public sealed record RuntimeStatus(
    bool IsRunning,
    string? ConfigPath,
    int? ProcessId,
    string? LastError,
    string? TunnelState,
    string? DiagnosticCode,
    string? LogDirectory);

/// <summary>
/// Runs one sing-box process: connect saves the config, starts sing-box and verifies the tunnel;
/// a failed attempt leaves a failure snapshot. Connects and disconnects run one at a time, while
/// status can be read at any moment.
/// </summary>
public sealed class SingBoxRuntimeHost : IRuntimeStatusProvider
{
    private const string DefaultTunnelProbeUrl = "http://cp.cloudflare.com/generate_204";

    private readonly ConfigStore _configStore;
    private readonly IFailureDiagnosticCollector _failureDiagnostics;
    private readonly IOrphanProcessCleaner _orphanCleaner;
    private readonly IProcessLauncher _processLauncher;
    private readonly ITunnelVerifier _tunnelVerifier;
    private readonly IDiagnosticLog _diagnosticLog;
    private readonly Uri _tunnelProbeUrl;
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly object _stateGate = new();
    private Process? _process;
    private string? _configPath;
    private string? _lastError;
    private string _tunnelState = "disconnected";
    private string? _diagnosticCode;

    public SingBoxRuntimeHost(
        ConfigStore configStore,
        IFailureDiagnosticCollector failureDiagnostics,
        IOrphanProcessCleaner orphanCleaner,
        IProcessLauncher processLauncher,
        ITunnelVerifier tunnelVerifier,
        IDiagnosticLog diagnosticLog,
        IConfiguration configuration)
    {
        _configStore = configStore;
        _failureDiagnostics = failureDiagnostics;
        _orphanCleaner = orphanCleaner;
        _processLauncher = processLauncher;
        _tunnelVerifier = tunnelVerifier;
        _diagnosticLog = diagnosticLog;
        _tunnelProbeUrl = new Uri(configuration["TunnelProbeUrl"] ?? DefaultTunnelProbeUrl, UriKind.Absolute);
    }

    public RuntimeStatus GetStatus()
    {
        lock (_stateGate)
        {
            var isRunning = _process is { HasExited: false };
            return new RuntimeStatus(
                isRunning,
                _configPath,
                isRunning ? _process!.Id : null,
                _lastError,
                _tunnelState,
                _diagnosticCode,
                _diagnosticLog.DirectoryPath);
        }
    }

    public async Task<RuntimeStatus> ConnectAsync(string config, string singBoxPath, CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            StopProcess();
            var configPath = await _configStore.SaveConfigAsync(config, cancellationToken);
            var attempt = _failureDiagnostics.BeginAttempt(configPath);
            _orphanCleaner.EndOrphans();
            SetState(configPath, "starting", null, null);

            Process? process = null;
            string? diagnosticCode;
            string? lastError = null;
            try
            {
                process = _processLauncher.Start(singBoxPath, configPath, _configStore.RootPath);
                lock (_stateGate)
                {
                    _process = process;
                }

                SetState(configPath, "verifying", null, null);
                diagnosticCode = await _tunnelVerifier.VerifyAsync(_tunnelProbeUrl, () => process.HasExited, cancellationToken);
            }
            catch (Exception exception)
            {
                diagnosticCode = "start_failed";
                lastError = exception.Message;
            }

            if (diagnosticCode is null)
            {
                _diagnosticLog.Write("Tunnel verified.");
                SetState(configPath, "connected", null, null);
                return GetStatus();
            }

            _diagnosticLog.Write($"Tunnel verification failed: {diagnosticCode}.");
            var beforeStop = _failureDiagnostics.CaptureNetwork(attempt, "before_stop");
            var processId = process?.Id;
            StopProcess();
            var afterStop = _failureDiagnostics.CaptureNetwork(attempt, "after_stop");
            _failureDiagnostics.CompleteFailure(attempt, diagnosticCode, processId, beforeStop, afterStop);
            SetState(configPath, "failed", diagnosticCode, lastError ?? $"Tunnel verification failed: {diagnosticCode}.");
            return GetStatus();
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<RuntimeStatus> DisconnectAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            StopProcess();
            SetState(_configPath, "disconnected", null, null);
            return GetStatus();
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private void SetState(string? configPath, string tunnelState, string? diagnosticCode, string? lastError)
    {
        lock (_stateGate)
        {
            _configPath = configPath;
            _tunnelState = tunnelState;
            _diagnosticCode = diagnosticCode;
            _lastError = lastError;
        }
    }

    /// <summary>
    /// Waiting for the exit also drains the process's output into the diagnostic log.
    /// </summary>
    private void StopProcess()
    {
        Process? process;
        lock (_stateGate)
        {
            process = _process;
            _process = null;
        }

        if (process is null)
        {
            return;
        }

        using (process)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            _diagnosticLog.Write($"sing-box process {process.Id} ended with code {process.ExitCode}.");
        }
    }
}
