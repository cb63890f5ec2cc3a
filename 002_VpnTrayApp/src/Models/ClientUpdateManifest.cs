/*
 * Describes one installer release: version, file name, URL, expected SHA-256 and size, plus
 * optional metadata.
 */
namespace VpnTrayApp.Models;

public sealed record ClientUpdateManifest(
    string Version,
    string InstallerFileName,
    string InstallerUrl,
    string Sha256,
    long SizeBytes,
    string? Notes = null,
    DateTime? PublishedAtUtc = null,
    bool Mandatory = false
);
