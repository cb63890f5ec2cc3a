/*
 * Opens the diagnostics log folder in the shell, creating the folder first when it is missing.
 */
using System.Diagnostics;
using System.IO;

namespace VpnTrayApp.Services;

public sealed class DiagnosticsFolderService : IDiagnosticsFolderService
{
    public void Open(string? serviceLogDirectory)
    {
        // A blank argument falls back to CommonApplicationData\VPNClient\logs. Otherwise, a
        // relative path resolves against the current directory.
        var path = string.IsNullOrWhiteSpace(serviceLogDirectory)
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPNClient", "logs")
            : System.IO.Path.GetFullPath(serviceLogDirectory);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // UseShellExecute lets the OS open the folder with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }
}
