/*
 * Replaces URLs, host names, MAC addresses, IP addresses and base64 runs of 40 or more characters
 * with placeholders, applies DiagnosticRedactor, then caps the text at 500 characters. The
 * patterns run in sequence, each on the previous one's output, so their order decides which
 * placeholder a string gets.
 */
using System.Text.RegularExpressions;

namespace VpnAgent.Service.Diagnostics;

/// <summary>
/// Removes identifiers that are not needed for local troubleshooting from process
/// log snapshots attached to failure diagnostics.
/// </summary>
public sealed partial class FailureLogSanitizer
{
    public string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Runs first so that a whole URL, path and query included, becomes one <host> instead of
        // HostPattern leaving the path behind.
        var sanitized = UrlPattern().Replace(value, "<host>");
        sanitized = HostPattern().Replace(sanitized, "<host>");
        // Must come before IPv6, because a colon form such as 00:1A:2B:3C:4D:5E also fits
        // Ipv6Pattern and would become <ip>.
        sanitized = MacPattern().Replace(sanitized, "<mac>");
        sanitized = Ipv4Pattern().Replace(sanitized, "<ip>");
        // A time of day such as 01:35:17 also fits the IPv6 pattern, so that pattern skips it.
        sanitized = Ipv6Pattern().Replace(sanitized, "<ip>");
        sanitized = LongBase64Pattern().Replace(sanitized, "<redacted>");
        sanitized = DiagnosticRedactor.Redact(sanitized);
        // Cutting after all replacements means placeholders count toward the 500 limit; a
        // 620-character result keeps its first 500.
        return sanitized.Length <= 500
            ? sanitized
            : sanitized[..500];
    }

    [GeneratedRegex(@"(?i)https?://[^\s,;]+", RegexOptions.Compiled)]
    private static partial Regex UrlPattern();

    [GeneratedRegex(@"(?i)(?<![A-Za-z0-9_-])(?:[a-z0-9-]+\.)+[a-z]{2,63}(?::\d{1,5})?", RegexOptions.Compiled)]
    private static partial Regex HostPattern();

    [GeneratedRegex(@"(?i)(?<![A-F0-9])(?:[A-F0-9]{2}[:-]){5}[A-F0-9]{2}(?![A-F0-9])", RegexOptions.Compiled)]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?", RegexOptions.Compiled)]
    private static partial Regex Ipv4Pattern();

    [GeneratedRegex(@"(?i)\[?(?<![A-F0-9:])(?!\d{1,2}:\d{2}:\d{2}(?![A-F0-9:]))(?:[A-F0-9]{0,4}:){2,7}[A-F0-9]{0,4}(?![A-F0-9:])\]?", RegexOptions.Compiled)]
    private static partial Regex Ipv6Pattern();

    [GeneratedRegex(@"(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{40,}={0,2}(?![A-Za-z0-9+/])", RegexOptions.Compiled)]
    private static partial Regex LongBase64Pattern();
}
