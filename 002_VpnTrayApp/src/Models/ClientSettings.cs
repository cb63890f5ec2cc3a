/*
 * Client settings record holding only an optional, nullable language code.
 */
namespace VpnTrayApp.Models;

public sealed record ClientSettings(
    string? LanguageCode
);
