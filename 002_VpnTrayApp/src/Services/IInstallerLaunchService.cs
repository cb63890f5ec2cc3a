/*
 * Launches an installer at the given path, reporting success as a bool.
 */
namespace VpnTrayApp.Services;

public interface IInstallerLaunchService
{
    Task<bool> LaunchInstallerAsync(string installerPath, CancellationToken cancellationToken);
}
