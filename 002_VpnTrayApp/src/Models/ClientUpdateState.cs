/*
 * Snapshot of update progress; each factory fills only the fields its stage uses, so Downloading
 * carries a manifest, ReadyToInstall adds the installer path, and Failed keeps an error detail
 * with an optional manifest.
 */
namespace VpnTrayApp.Models;

public sealed record ClientUpdateState(
    ClientUpdateStage Stage,
    ClientUpdateManifest? Manifest,
    string? PendingInstallerPath,
    string? ErrorDetail)
{
    /// <summary>
    /// Needs both the stage and a non-blank path, so a ReadyToInstall state built with a whitespace
    /// path still reports false.
    /// </summary>
    public bool IsReadyToInstall => Stage == ClientUpdateStage.ReadyToInstall && !string.IsNullOrWhiteSpace(PendingInstallerPath);

    public static ClientUpdateState None()
    {
        return new ClientUpdateState(ClientUpdateStage.None, null, null, null);
    }

    public static ClientUpdateState Downloading(ClientUpdateManifest manifest)
    {
        return new ClientUpdateState(ClientUpdateStage.Downloading, manifest, null, null);
    }

    public static ClientUpdateState ReadyToInstall(ClientUpdateManifest manifest, string pendingInstallerPath)
    {
        return new ClientUpdateState(ClientUpdateStage.ReadyToInstall, manifest, pendingInstallerPath, null);
    }

    public static ClientUpdateState Failed(ClientUpdateManifest? manifest, string errorDetail)
    {
        return new ClientUpdateState(ClientUpdateStage.Failed, manifest, null, errorDetail);
    }
}
