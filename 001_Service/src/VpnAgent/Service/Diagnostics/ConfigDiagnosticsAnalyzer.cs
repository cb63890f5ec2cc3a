/*
 * Parses a JSON configuration, rewrites it in a canonical, redacted form and fingerprints that
 * text, then reads a few route and WireGuard fields from the parsed tree. Analyze drives the flow.
 * Canonicalize walks the tree through WriteCanonical, which sorts object keys ordinally and
 * replaces the values of keys that IsSensitiveProperty flags, and the SHA-256 of the result
 * becomes the fingerprint. The three Read methods work on the original parsed document, not the
 * redacted text, and each returns null when a path or value type doesn't match. A parse failure
 * gives a fixed result with Success false and reason "invalid_json".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VpnAgent.Service.Diagnostics;

/// <summary>
/// Result of Analyze; the invalid-JSON result has both strings empty and the three optional fields
/// null.
/// </summary>
public sealed record ConfigDiagnosticsResult(
    bool Success,
    string FingerprintSha256,
    string CanonicalRedactedJson,
    string? DefaultInterface,
    bool? AutoDetectInterface,
    string? EndpointAddressForLocalRouteLookup,
    string? FailureReason);

public sealed class ConfigDiagnosticsAnalyzer
{
    /// <summary>
    /// Matched as case-insensitive substrings after hyphens and spaces in the key become
    /// underscores, so both "Private-Key" and "auth_token" are redacted.
    /// </summary>
    private static readonly string[] SensitivePropertyFragments = ["private_key", "public_key", "token", "password", "secret"];
    private const string RedactedValue = "<redacted>";

    public ConfigDiagnosticsResult Analyze(string configJson)
    {
        try
        {
            // A null input is parsed as an empty string, so it fails like any other invalid text
            // instead of throwing.
            using var document = JsonDocument.Parse(configJson ?? string.Empty);
            var canonical = Canonicalize(document.RootElement);
            // Keys are sorted, output is unindented and secrets become one constant, so the
            // 64-character uppercase hex digest stays the same when only key order, whitespace or
            // secret values change.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            return new ConfigDiagnosticsResult(
                true,
                fingerprint,
                canonical,
                ReadDefaultInterface(document.RootElement),
                ReadAutoDetectInterface(document.RootElement),
                ReadWireGuardEndpoint(document.RootElement),
                null);
        }
        catch (JsonException)
        {
            return InvalidJsonResult();
        }
        catch (ArgumentException)
        {
            return InvalidJsonResult();
        }
    }

    private static ConfigDiagnosticsResult InvalidJsonResult()
    {
        return new ConfigDiagnosticsResult(false, string.Empty, string.Empty, null, null, null, "invalid_json");
    }

    private static string Canonicalize(JsonElement root)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            // The writer is disposed, which flushes it, before the stream is read; reading inside
            // the using block could miss buffered output.
            WriteCanonical(writer, root, null);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element, string? propertyName)
    {
        // This check runs before the kind switch, so the whole value of a sensitive key, even an
        // object or array, becomes one "<redacted>" string.
        if (propertyName is not null && IsSensitiveProperty(propertyName))
        {
            writer.WriteStringValue(RedactedValue);
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // OrderBy is stable, so duplicate keys are both written, in their source order.
                foreach (var property in element.EnumerateObject().OrderBy(static item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value, property.Name);
                }

                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonical(writer, item, null);
                }

                writer.WriteEndArray();
                break;

            default:
                // Strings, numbers and literals are copied as raw JSON text, so 1.0 and 1 still
                // give different fingerprints.
                element.WriteTo(writer);
                break;
        }
    }

    private static bool IsSensitiveProperty(string propertyName)
    {
        var normalized = propertyName.Replace('-', '_').Replace(' ', '_');
        return SensitivePropertyFragments.Any(fragment => normalized.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static string? ReadDefaultInterface(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("route", out var route))
        {
            return null;
        }

        if (route.ValueKind != JsonValueKind.Object || !route.TryGetProperty("default_interface", out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static bool? ReadAutoDetectInterface(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("route", out var route) || route.ValueKind != JsonValueKind.Object || !route.TryGetProperty("auto_detect_interface", out var value) || value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            return null;
        }

        return value.GetBoolean();
    }

    private static string? ReadWireGuardEndpoint(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Returns the string address of the first peer that has one, scanning wireguard outbounds
        // in array order; the type is compared case-insensitively.
        foreach (var outbound in outbounds.EnumerateArray())
        {
            if (outbound.ValueKind != JsonValueKind.Object ||
                !outbound.TryGetProperty("type", out var type) ||
                type.ValueKind != JsonValueKind.String ||
                !string.Equals(type.GetString(), "wireguard", StringComparison.OrdinalIgnoreCase) ||
                !outbound.TryGetProperty("peers", out var peers) ||
                peers.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var peer in peers.EnumerateArray())
            {
                if (peer.ValueKind == JsonValueKind.Object && peer.TryGetProperty("address", out var address) && address.ValueKind == JsonValueKind.String)
                {
                    return address.GetString();
                }
            }
        }

        return null;
    }
}
