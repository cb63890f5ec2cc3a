/*
 * Immutable records pairing a StoEntitlementStatus with an optional StoEntitlementResponse, with a
 * factory method for each outcome.
 */
namespace VpnTrayApp.Models;

public sealed record StoEntitlementResponse(
    string DeviceToken,
    string DisplayName,
    string AccessState,
    DateTime ExpiresAtUtc,
    string EntitlementKind);

/// <summary>
/// Among the factories, only Success supplies a Response, so callers should check Status before
/// reading it.
/// </summary>
public sealed record StoEntitlementResult(
    StoEntitlementStatus Status,
    StoEntitlementResponse? Response)
{
    public static StoEntitlementResult Success(StoEntitlementResponse response) =>
        new(StoEntitlementStatus.Success, response);

    /// <summary>
    /// This and every factory below pass a null Response, so only Status tells these outcomes
    /// apart.
    /// </summary>
    public static StoEntitlementResult InvalidRequest() =>
        new(StoEntitlementStatus.InvalidRequest, null);

    public static StoEntitlementResult Ambiguous() =>
        new(StoEntitlementStatus.Ambiguous, null);

    public static StoEntitlementResult TrialUnavailable() =>
        new(StoEntitlementStatus.TrialUnavailable, null);

    public static StoEntitlementResult Unavailable() =>
        new(StoEntitlementStatus.Unavailable, null);

    public static StoEntitlementResult Conflict() =>
        new(StoEntitlementStatus.Conflict, null);
}
