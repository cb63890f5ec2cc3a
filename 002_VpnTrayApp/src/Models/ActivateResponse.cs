namespace VpnTrayApp.Models;

/// <summary>
/// The server's answer to an activation, a promo code or a claimed access request.
/// </summary>
public sealed record ActivateResponse(
    string DeviceToken,
    string DisplayName,
    string AccessState,
    DateTime ExpiresAtUtc);
