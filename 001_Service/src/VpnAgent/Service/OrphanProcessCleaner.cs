using System.Diagnostics;
using VpnAgent.Service.Diagnostics;

namespace VpnAgent.Service;

public interface IOrphanProcessCatalog
{
    IReadOnlyList<Process> FindSingBoxProcesses();
}

public interface IOrphanProcessCleaner
{
    void EndOrphans();
}

public sealed class SystemOrphanProcessCatalog : IOrphanProcessCatalog
{
    public IReadOnlyList<Process> FindSingBoxProcesses() => Process.GetProcessesByName("sing-box");
}

/// <summary>
/// Ends sing-box processes that no one holds any longer, such as those left by an earlier run of
/// the agent.
/// </summary>
public sealed class ProcessOrphanProcessCleaner : IOrphanProcessCleaner
{
    private readonly IOrphanProcessCatalog _catalog;
    private readonly IDiagnosticLog _diagnosticLog;

    public ProcessOrphanProcessCleaner(IOrphanProcessCatalog catalog, IDiagnosticLog diagnosticLog)
    {
        _catalog = catalog;
        _diagnosticLog = diagnosticLog;
    }

    public void EndOrphans()
    {
        foreach (var process in _catalog.FindSingBoxProcesses())
        {
            using (process)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
                _diagnosticLog.Write($"Ended orphaned sing-box process {process.Id}.");
            }
        }
    }
}
