using System.Security.Cryptography;
using System.Text.Json;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

/// <summary>
/// Checks the server's manifest, downloads a newer installer into the client's folder and verifies
/// it against the manifest's size and SHA-256. A verified installer is kept as a LocalUpdateSnapshot,
/// so it is ready to install again after a restart.
/// </summary>
public sealed class ClientUpdateService : IClientUpdateService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for update.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IApiClient _apiClient;
    private readonly string _rootPath;

    public ClientUpdateService(IApiClient apiClient)
        : this(apiClient, LocalSessionStore.GetDefaultRootPath())
    {
    }

    public ClientUpdateService(IApiClient apiClient, string rootPath)
    {
        _apiClient = apiClient;
        _rootPath = rootPath;
    }

    public event EventHandler? StateChanged;

    public ClientUpdateState CurrentState { get; private set; } = ClientUpdateState.None();

    private string SnapshotPath => System.IO.Path.Combine(_rootPath, "update.json");

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // With no snapshot, the state stays None.
        if (!File.Exists(SnapshotPath))
        {
            return;
        }

        var json = await File.ReadAllTextAsync(SnapshotPath, cancellationToken);
        var snapshot = JsonSerializer.Deserialize<LocalUpdateSnapshot>(json, JsonOptions);
        // Rehashing catches an installer that was changed or replaced after it was verified. In
        // that case the state stays None and update.json is kept. Malformed JSON throws out of
        // this method.
        if (snapshot?.CachedManifest is not null &&
            File.Exists(snapshot.PendingInstallerPath) &&
            string.Equals(await ComputeSha256Async(snapshot.PendingInstallerPath, cancellationToken), snapshot.LastVerifiedSha256, StringComparison.OrdinalIgnoreCase))
        {
            SetState(ClientUpdateState.ReadyToInstall(snapshot.CachedManifest, snapshot.PendingInstallerPath));
        }
    }

    public async Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await _apiClient.GetUpdateManifestAsync(cancellationToken);
        var currentVersion = typeof(ClientUpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        // This also clears an earlier ReadyToInstall state when the server offers nothing newer.
        if (manifest is null || !Version.TryParse(manifest.Version, out var version) || version <= currentVersion)
        {
            SetState(ClientUpdateState.None());
            return;
        }

        // An installer already verified for this version is not downloaded again.
        if (CurrentState.IsReadyToInstall && string.Equals(CurrentState.Manifest?.Version, manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SetState(ClientUpdateState.Downloading(manifest));
        var installerPath = System.IO.Path.Combine(_rootPath, manifest.InstallerFileName);
        string sha256;
        try
        {
            Directory.CreateDirectory(_rootPath);
            // Both streams are disposed before hashing, so the file is complete and closed when it
            // is reopened for reading.
            await using (var package = await _apiClient.DownloadUpdatePackageAsync(cancellationToken))
            await using (var file = File.Create(installerPath))
            {
                await package.CopyToAsync(file, cancellationToken);
            }

            sha256 = await ComputeSha256Async(installerPath, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, becomes a Failed state carrying the exception
            // message.
            SetState(ClientUpdateState.Failed(manifest, ex.Message));
            return;
        }

        // Size is checked first, so a short download reports a size mismatch rather than a hash
        // mismatch.
        var error = new FileInfo(installerPath).Length != manifest.SizeBytes
            ? "The downloaded installer's size does not match the manifest."
            : !string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase)
                ? "The downloaded installer's SHA-256 does not match the manifest."
                : null;
        if (error is not null)
        {
            // The rejected file is deleted, so the next check downloads it again.
            File.Delete(installerPath);
            SetState(ClientUpdateState.Failed(manifest, error));
            return;
        }

        var snapshot = new LocalUpdateSnapshot(manifest, installerPath, manifest.Version, sha256);
        // The snapshot is written before the state changes, so a restart after ReadyToInstall
        // finds it.
        await File.WriteAllTextAsync(SnapshotPath, JsonSerializer.Serialize(snapshot, JsonOptions), cancellationToken);
        SetState(ClientUpdateState.ReadyToInstall(manifest, installerPath));
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // The hex is uppercase, which is why every hash comparison ignores case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    private void SetState(ClientUpdateState state)
    {
        CurrentState = state;
        // Handlers run on whatever thread made the call, which after the awaits above may not be
        // the UI thread.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
