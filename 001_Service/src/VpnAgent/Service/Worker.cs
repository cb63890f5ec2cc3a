using Microsoft.Extensions.Hosting;
using VpnAgent.Service.Diagnostics;

namespace VpnAgent.Service;

/// <summary>
/// Ends sing-box processes left from an earlier run, then serves the pipe until the service stops.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly NamedPipeServer _pipeServer;
    private readonly IOrphanProcessCleaner _orphanCleaner;
    private readonly IDiagnosticLog _diagnosticLog;

    public Worker(NamedPipeServer pipeServer, IOrphanProcessCleaner orphanCleaner, IDiagnosticLog diagnosticLog)
    {
        _pipeServer = pipeServer;
        _orphanCleaner = orphanCleaner;
        _diagnosticLog = diagnosticLog;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _diagnosticLog.Write("VPN agent started.");
        _orphanCleaner.EndOrphans();
        return _pipeServer.RunAsync(stoppingToken);
    }
}
