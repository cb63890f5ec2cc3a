/*
 * Localization contract: holds the current language code, switches it asynchronously, raises
 * LanguageChanged, and looks up strings by key.
 */
namespace VpnTrayApp.Services;

public interface ILocalizationService
{
    event EventHandler? LanguageChanged;

    string CurrentLanguageCode { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SetLanguageAsync(string languageCode, CancellationToken cancellationToken = default);
    string GetString(string key);
}
