/*
 * Declares the calls the tray app makes to its backend: activation by key or promo code; the
 * access-request create, poll and claim cycle keyed by request id plus secret; status and config
 * fetch by device token; and update manifest and package download. Four members have default
 * bodies, so implementers may leave them out.
 */
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public interface IApiClient
{
    Task<ActivationResult> ActivateAsync(string activationKey, string deviceId, string deviceName, CancellationToken cancellationToken = default);

    Task<ActivationResult> RedeemPromoCodeAsync(
        string promoCode,
        string deviceId,
        string deviceName,
        string? contactName,
        CancellationToken cancellationToken = default);

    Task<CreateAccessRequestResponse> CreateAccessRequestAsync(
        string deviceId,
        string deviceName,
        string? contactName,
        CancellationToken cancellationToken = default);

    Task<AccessRequestStatusResponse> GetAccessRequestStatusAsync(
        Guid requestId,
        string requestSecret,
        CancellationToken cancellationToken = default);

    Task<ActivationResult> ClaimAccessRequestAsync(Guid requestId, string requestSecret, CancellationToken cancellationToken = default);

    Task<StatusResponse?> GetStatusAsync(string deviceToken, CancellationToken cancellationToken = default);

    Task<string?> GetConfigAsync(string deviceToken, CancellationToken cancellationToken = default);

    Task<ClientUpdateManifest?> GetUpdateManifestAsync(CancellationToken cancellationToken = default);

    Task<Stream> DownloadUpdatePackageAsync(CancellationToken cancellationToken = default);

    Task<StoEntitlementResult> RedeemStoEntitlementAsync(
        string identifierType,
        string identifier,
        string deviceId,
        string deviceName,
        string? contactName,
        string? currentDeviceToken,
        CancellationToken cancellationToken = default)
    {
        // By default, the entitlement path is reported as unavailable rather than throwing.
        return Task.FromResult(StoEntitlementResult.Unavailable());
    }

    /// <summary>
    /// The default ignores allowPrivateFallback and forwards to the overload without it. The config
    /// overload below does the same.
    /// </summary>
    Task<StatusResponse?> GetStatusAsync(string deviceToken, bool allowPrivateFallback, CancellationToken cancellationToken = default)
        => GetStatusAsync(deviceToken, cancellationToken);

    Task<string?> GetConfigAsync(string deviceToken, bool allowPrivateFallback, CancellationToken cancellationToken = default)
        => GetConfigAsync(deviceToken, cancellationToken);

    Task<bool> UploadDiagnosticEventsAsync(
        string deviceToken,
        string appVersion,
        IReadOnlyList<ClientDiagnosticEvent> events,
        CancellationToken cancellationToken = default)
    {
        // The default returns false, so a caller sees the upload as not done and its events as not
        // delivered.
        return Task.FromResult(false);
    }
}
