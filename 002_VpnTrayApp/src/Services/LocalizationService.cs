/*
 * Supplies UI strings in English or Russian and tracks the chosen language. Dictionaries load once
 * in the constructor from JSON files beside the app. InitializeAsync then picks the language from
 * saved settings or the UI culture, and SetLanguageAsync persists a change and raises
 * LanguageChanged. GetString falls back from the current language to English and finally to the
 * key itself.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class LocalizationService : ILocalizationService
{
    private readonly IClientSettingsStore _clientSettingsStore;
    private readonly Func<CultureInfo> _cultureProvider;
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _dictionaries;
    /// <summary>
    /// InitializeAsync sets this before its await, so a second call returns at once even while the
    /// first is still loading settings.
    /// </summary>
    private bool _initialized;

    public LocalizationService(IClientSettingsStore clientSettingsStore)
        : this(clientSettingsStore, () => CultureInfo.CurrentUICulture, dictionaries: null)
    {
    }

    public LocalizationService(
        IClientSettingsStore clientSettingsStore,
        Func<CultureInfo>? cultureProvider,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? dictionaries)
    {
        _clientSettingsStore = clientSettingsStore;
        _cultureProvider = cultureProvider ?? (() => CultureInfo.CurrentUICulture);
        _dictionaries = dictionaries ?? LoadDictionaries(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources"));
        // English is in effect until InitializeAsync runs.
        CurrentLanguageCode = "en";
    }

    public event EventHandler? LanguageChanged;

    public string CurrentLanguageCode { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        var settings = await _clientSettingsStore.LoadSettingsAsync(cancellationToken);
        // Saved settings win over the culture, even when the culture is Russian.
        CurrentLanguageCode = settings is null
            ? DetectLanguage(_cultureProvider())
            : AppLanguage.Normalize(settings.LanguageCode);
    }

    public async Task SetLanguageAsync(string languageCode, CancellationToken cancellationToken)
    {
        var normalized = AppLanguage.Normalize(languageCode);
        if (string.Equals(CurrentLanguageCode, normalized, StringComparison.Ordinal))
        {
            return;
        }

        CurrentLanguageCode = normalized;
        // Saves a settings object holding only the language, and raises the event only after the
        // save completes. If the save throws, the event is skipped but CurrentLanguageCode has
        // already changed.
        await _clientSettingsStore.SaveSettingsAsync(new ClientSettings(normalized), cancellationToken);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetString(string key)
    {
        if (_dictionaries.TryGetValue(CurrentLanguageCode, out var current)
            && current.TryGetValue(key, out var value))
        {
            return value;
        }

        if (_dictionaries.TryGetValue("en", out var english)
            && english.TryGetValue(key, out var fallback))
        {
            return fallback;
        }

        // Returning the key shows a missing translation as its own name instead of throwing.
        return key;
    }

    private static string DetectLanguage(CultureInfo cultureInfo)
    {
        return string.Equals(cultureInfo.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadDictionaries(string resourcesRoot)
    {
        // Language codes match case-insensitively, so "RU" finds the Russian table.
        return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = LoadDictionary(System.IO.Path.Combine(resourcesRoot, "strings.en.json")),
            ["ru"] = LoadDictionary(System.IO.Path.Combine(resourcesRoot, "strings.ru.json"))
        };
    }

    private static IReadOnlyDictionary<string, string> LoadDictionary(string path)
    {
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var json = File.ReadAllText(path);
        // Deserialized tables use the default comparer, so string keys from the files are
        // case-sensitive. Only a missing file yields a case-insensitive empty table.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
               ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
