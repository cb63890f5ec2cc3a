/*
 * Starts an installer indirectly through a temporary batch script run by a hidden cmd.exe, so the
 * installer launches after a short delay and the script then deletes itself.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VpnTrayApp.Services;

public sealed class InstallerLaunchHelper : IInstallerLaunchService
{
    public async Task<bool> LaunchInstallerAsync(string installerPath, CancellationToken cancellationToken)
    {
        // Returns false without writing anything when the path is blank or the file does not
        // exist.
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }

        var commandPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"vpn-client-update-{Guid.NewGuid():N}.cmd");
        // ping with -n 3 delays the start by about two seconds. del "%~f0" removes the script by
        // its own full path.
        var scriptContent = new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("ping 127.0.0.1 -n 3 >nul")
            .AppendLine($"start \"\" \"{installerPath}\"")
            .AppendLine("del \"%~f0\"")
            .ToString();

        await File.WriteAllTextAsync(commandPath, scriptContent, cancellationToken);

        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{commandPath}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // True means cmd.exe started; the installer's outcome isn't awaited, and disposing
        // releases only the process handle.
        using var process = Process.Start(startInfo);
        return process is not null;
    }
}
