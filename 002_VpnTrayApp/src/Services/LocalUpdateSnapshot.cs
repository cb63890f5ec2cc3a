/*
 * An immutable record of cached update state: the manifest, the pending installer path and
 * version, and the last verified SHA-256.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed record LocalUpdateSnapshot(
    ClientUpdateManifest? CachedManifest,
    string? PendingInstallerPath,
    string? PendingInstallerVersion,
    string? LastVerifiedSha256);
