/*
 * Masks secret assignments, URLs, IP addresses, domains and long key-like strings in free text
 * with bracketed markers, then folds the result onto one trimmed line. The patterns run in a fixed
 * order, each on the output of the one before.
 */
using System.Text.RegularExpressions;

namespace VpnAgent.Service.Diagnostics;

public static partial class DiagnosticRedactor
{
    public static string Redact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Keeps the key name and drops the value up to whitespace, a comma or a semicolon:
        // "password: abc;x" becomes "password=[redacted];x".
        var redacted = SecretAssignmentPattern().Replace(value, "$1=[redacted]");
        // URLs are masked before the IP and domain patterns run, so a whole URL becomes one marker
        // instead of a partly masked string.
        redacted = UrlPattern().Replace(redacted, "[redacted-url]");
        redacted = Ipv4Pattern().Replace(redacted, "[redacted-ip]");
        // A time of day such as 01:35:17 also fits the IPv6 pattern, so that pattern skips it.
        redacted = Ipv6Pattern().Replace(redacted, "[redacted-ipv6]");
        redacted = DomainPattern().Replace(redacted, "[redacted-domain]");
        redacted = LongHexPattern().Replace(redacted, "[redacted-secret]");
        redacted = LongBase64Pattern().Replace(redacted, "[redacted-key]");

        // Line breaks become spaces, so a redacted message can't span several lines.
        return redacted.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    [GeneratedRegex("(?i)(private[_ -]?key|device[_ -]?token|activation[_ -]?key|token|password)\\s*[:=]\\s*([^\\s,;]+)")]
    private static partial Regex SecretAssignmentPattern();

    [GeneratedRegex("(?i)https?://[^\\s]+")]
    private static partial Regex UrlPattern();

    [GeneratedRegex("(?<![A-Za-z0-9])(?:\\d{1,3}\\.){3}\\d{1,3}(?::\\d{1,5})?")]
    private static partial Regex Ipv4Pattern();

    /// <summary>
    /// "fe80::1" matches as two colon-ended groups, "fe80:" and an empty one, followed by "1".
    /// </summary>
    [GeneratedRegex("(?i)(?<![A-F0-9:])(?!\\d{1,2}:\\d{2}:\\d{2}(?![A-F0-9:]))(?:[A-F0-9]{0,4}:){2,7}[A-F0-9]{0,4}(?![A-F0-9:])")]
    private static partial Regex Ipv6Pattern();

    [GeneratedRegex("(?i)(?<![A-Za-z0-9_-])(?:[a-z0-9-]+\\.)+[a-z]{2,63}(?::\\d{1,5})?")]
    private static partial Regex DomainPattern();

    [GeneratedRegex("(?i)(?<![A-F0-9])[A-F0-9]{40,}(?![A-F0-9])")]
    private static partial Regex LongHexPattern();

    [GeneratedRegex("(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{40,}={0,2}(?![A-Za-z0-9+/])")]
    private static partial Regex LongBase64Pattern();
}
