/*
 * Pairs an activation status with an optional response. The factory methods fix the pairing: only
 * Success carries a response, and the other four always carry null.
 */
namespace VpnTrayApp.Models;

public sealed record ActivationResult(ActivationStatus Status, ActivateResponse? Response)
{
    public static ActivationResult Success(ActivateResponse response) => new(ActivationStatus.Success, response);

    public static ActivationResult Pending() => new(ActivationStatus.Pending, null);

    public static ActivationResult Unauthorized() => new(ActivationStatus.Unauthorized, null);

    public static ActivationResult Forbidden() => new(ActivationStatus.Forbidden, null);

    public static ActivationResult Conflict() => new(ActivationStatus.Conflict, null);
}
