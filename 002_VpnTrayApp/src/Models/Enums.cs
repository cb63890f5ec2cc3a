/*
 * Shared status enums; the explicit values pin each member's integer, so reordering members leaves
 * stored or compared numbers unchanged.
 */
namespace VpnTrayApp.Models;

public enum ActivationStatus
{
    Success = 0,
    Pending = 1,
    Unauthorized = 2,
    Forbidden = 3,
    Conflict = 4
}

public enum ClientState
{
    PendingActivation = 0,
    Active = 1,
    Expired = 2,
    Blocked = 3,
    Error = 4
}

public enum StoEntitlementStatus
{
    Success = 0,
    InvalidRequest = 1,
    Ambiguous = 2,
    TrialUnavailable = 3,
    Unavailable = 4,
    Conflict = 5
}

/// <summary>
/// Mirrors the stages built by the ClientUpdateState factories; None is the zero default.
/// </summary>
public enum ClientUpdateStage
{
    None = 0,
    Downloading = 1,
    ReadyToInstall = 2,
    Failed = 3
}
