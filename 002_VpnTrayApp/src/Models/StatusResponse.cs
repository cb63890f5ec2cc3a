namespace VpnTrayApp.Models;

/// <summary>
/// The server's view of this device's account, read on refresh.
/// </summary>
public sealed record StatusResponse(
    string DisplayName,
    string DeviceName,
    string AccessState,
    DateTime ExpiresAtUtc);
