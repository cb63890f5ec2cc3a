/*
 * Opens a diagnostics folder, given the service log directory path.
 */
namespace VpnTrayApp.Services;

public interface IDiagnosticsFolderService
{
    void Open(string serviceLogDirectory);
}
