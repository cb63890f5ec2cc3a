namespace VpnAgent.Service.Diagnostics;

public interface IDiagnosticLog
{
    string DirectoryPath { get; }

    void Write(string message);
}
