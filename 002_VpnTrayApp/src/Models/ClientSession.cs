/*
 * Session record for a device; token, id and display name are all nullable.
 */
namespace VpnTrayApp.Models;

public sealed record ClientSession(
    string? DeviceToken,
    string? DeviceId,
    string? DisplayName
);
