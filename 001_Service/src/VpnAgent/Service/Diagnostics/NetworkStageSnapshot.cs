/*
 * Records of network state at a named stage: the best interface, the active adapters and whether a
 * tun route is present. The adapter snapshot and metadata records carry identical fields.
 */
namespace VpnAgent.Service.Diagnostics;

public sealed record NetworkStageSnapshot(
    string Stage,
    DateTimeOffset CapturedAtUtc,
    string? BestInterfaceName,
    int? BestInterfaceIndex,
    IReadOnlyList<NetworkAdapterSnapshot> ActiveAdapters,
    bool TunRoutePresent);
public sealed record NetworkAdapterSnapshot(
    string Name,
    int Ipv4InterfaceIndex,
    string InterfaceType,
    string Status,
    bool HasGateway);

public sealed record NetworkAdapterMetadata(
    string Name,
    int Ipv4InterfaceIndex,
    string InterfaceType,
    string Status,
    bool HasGateway);
