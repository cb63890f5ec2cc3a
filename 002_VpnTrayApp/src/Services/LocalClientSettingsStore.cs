/*
 * Persists ClientSettings as indented JSON in settings.json, by default in the same folder
 * LocalSessionStore uses.
 */
using System.IO;
using System.Text.Json;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class LocalClientSettingsStore : IClientSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _rootPath;

    public LocalClientSettingsStore()
        : this(LocalSessionStore.GetDefaultRootPath())
    {
    }

    public LocalClientSettingsStore(string rootPath)
    {
        _rootPath = rootPath;
    }

    private string SettingsPath => System.IO.Path.Combine(_rootPath, "settings.json");

    public async Task<ClientSettings?> LoadSettingsAsync(CancellationToken cancellationToken)
    {
        // A missing file gives null. A file holding malformed JSON makes Deserialize throw.
        if (!File.Exists(SettingsPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(SettingsPath, cancellationToken);
        return JsonSerializer.Deserialize<ClientSettings>(json, JsonOptions);
    }

    public async Task SaveSettingsAsync(ClientSettings settings, CancellationToken cancellationToken)
    {
        // The folder is created first because nothing else here makes sure it exists.
        Directory.CreateDirectory(_rootPath);
        // The language is normalized on save only, so a hand-edited file can load an unnormalized
        // code.
        var normalized = settings with { LanguageCode = AppLanguage.Normalize(settings.LanguageCode) };
        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        await File.WriteAllTextAsync(SettingsPath, json, cancellationToken);
    }
}
