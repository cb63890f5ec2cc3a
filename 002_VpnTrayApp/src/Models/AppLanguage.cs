/*
 * Normalize returns Russian only for a case-insensitive "ru"; anything else, including null,
 * becomes English.
 */
namespace VpnTrayApp.Models;

public static class AppLanguage
{
    public const string English = "en";
    public const string Russian = "ru";

    public static string Normalize(string? languageCode) =>
        string.Equals(languageCode, Russian, StringComparison.OrdinalIgnoreCase) ? Russian : English;
}
