/*
 * Immutable records for the access-request exchange: the reply on creation, a status reply, and
 * the id, secret and expiry held while a request is pending.
 */
namespace VpnTrayApp.Models;

public sealed record CreateAccessRequestResponse(
    Guid RequestId,
    string RequestSecret,
    string Status,
    DateTime ExpiresAtUtc);

public sealed record AccessRequestStatusResponse(
    Guid RequestId,
    string Status,
    string Platform,
    DateTime ExpiresAtUtc,
    DateTime? AccessExpiresAtUtc,
    string? DisplayName,
    string? Message);

/// <summary>
/// Holds the create reply's fields minus Status, so the secret can be presented on later status
/// checks.
/// </summary>
public sealed record PendingAccessRequest(
    Guid RequestId,
    string RequestSecret,
    DateTime ExpiresAtUtc);
