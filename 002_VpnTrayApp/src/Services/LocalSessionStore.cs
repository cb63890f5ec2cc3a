/*
 * Keeps the device id, the current session and a pending access request as three JSON files under
 * one root folder, by default LocalApplicationData\USAVpnClient. Each Load returns null when its
 * file is missing, each Save creates the folder and overwrites its file, and each Clear deletes
 * the file if present. The device id is created once and reused by later calls.
 */
using System.IO;
using System.Text.Json;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class LocalSessionStore : ISessionStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _rootPath;

    public LocalSessionStore()
        : this(GetDefaultRootPath())
    {
    }

    public LocalSessionStore(string rootPath)
    {
        _rootPath = rootPath;
    }

    /// <summary>
    /// LocalClientSettingsStore also uses this root, so settings sit beside these files.
    /// </summary>
    public static string GetDefaultRootPath()
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "USAVpnClient");
    }

    private string DevicePath => System.IO.Path.Combine(_rootPath, "device.json");

    private string SessionPath => System.IO.Path.Combine(_rootPath, "session.json");

    private string PendingAccessRequestPath => System.IO.Path.Combine(_rootPath, "access-request.json");

    public async Task<string> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_rootPath);

        // A file that deserializes to null or holds a blank id is overwritten with a new id.
        // Malformed JSON throws instead.
        if (File.Exists(DevicePath))
        {
            var json = await File.ReadAllTextAsync(DevicePath, cancellationToken);
            var existing = JsonSerializer.Deserialize<DeviceStore>(json, JsonOptions);
            if (!string.IsNullOrWhiteSpace(existing?.DeviceId))
            {
                return existing.DeviceId;
            }
        }

        // The "N" format gives 32 hex digits with no hyphens.
        var created = new DeviceStore(Guid.NewGuid().ToString("N"));
        var payload = JsonSerializer.Serialize(created, JsonOptions);
        await File.WriteAllTextAsync(DevicePath, payload, cancellationToken);
        return created.DeviceId;
    }

    public async Task<ClientSession?> LoadSessionAsync(CancellationToken cancellationToken)
    {
        // Load doesn't create the folder, so a missing root just reads as no session.
        if (!File.Exists(SessionPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(SessionPath, cancellationToken);
        return JsonSerializer.Deserialize<ClientSession>(json, JsonOptions);
    }

    public async Task SaveSessionAsync(ClientSession session, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_rootPath);
        var json = JsonSerializer.Serialize(session, JsonOptions);
        await File.WriteAllTextAsync(SessionPath, json, cancellationToken);
    }

    public Task ClearSessionAsync(CancellationToken cancellationToken)
    {
        // Deleting is synchronous, so the returned task is already complete. Clearing a missing
        // file does nothing.
        if (File.Exists(SessionPath))
        {
            File.Delete(SessionPath);
        }

        return Task.CompletedTask;
    }

    public async Task<PendingAccessRequest?> LoadPendingAccessRequestAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(PendingAccessRequestPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(PendingAccessRequestPath, cancellationToken);
        return JsonSerializer.Deserialize<PendingAccessRequest>(json, JsonOptions);
    }

    public async Task SavePendingAccessRequestAsync(PendingAccessRequest request, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_rootPath);
        var json = JsonSerializer.Serialize(request, JsonOptions);
        await File.WriteAllTextAsync(PendingAccessRequestPath, json, cancellationToken);
    }

    public Task ClearPendingAccessRequestAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(PendingAccessRequestPath))
        {
            File.Delete(PendingAccessRequestPath);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This private wrapper makes device.json hold an object with a deviceId property rather than a
    /// bare string.
    /// </summary>
    private sealed record DeviceStore(string DeviceId);
}
