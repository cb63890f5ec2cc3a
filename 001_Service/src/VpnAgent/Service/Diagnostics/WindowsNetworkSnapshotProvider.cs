using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VpnAgent.Service.Diagnostics;

/// <summary>
/// Captures the adapters that are up, the interface the system would route the endpoint through,
/// and whether a tun adapter is up. Only portable System.Net calls are used, so it runs on any
/// system.
/// </summary>
public sealed class WindowsNetworkSnapshotProvider : INetworkSnapshotProvider
{
    public NetworkStageSnapshot Capture(string stage, string endpointAddress)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces();
        var activeAdapters = adapters
            .Where(static adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Select(ReadMetadata)
            .Select(static adapter => new NetworkAdapterSnapshot(
                adapter.Name, adapter.Ipv4InterfaceIndex, adapter.InterfaceType, adapter.Status, adapter.HasGateway))
            .ToArray();
        var bestInterface = FindBestInterface(adapters, endpointAddress);

        return new NetworkStageSnapshot(
            stage,
            DateTimeOffset.UtcNow,
            bestInterface?.Name,
            bestInterface?.Ipv4InterfaceIndex,
            activeAdapters,
            activeAdapters.Any(static adapter => adapter.Name.StartsWith("tun", StringComparison.OrdinalIgnoreCase)));
    }

    private static NetworkAdapterMetadata ReadMetadata(NetworkInterface adapter)
    {
        var properties = adapter.GetIPProperties();
        var ipv4Index = adapter.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties().Index : -1;
        return new NetworkAdapterMetadata(
            adapter.Name,
            ipv4Index,
            adapter.NetworkInterfaceType.ToString(),
            adapter.OperationalStatus.ToString(),
            properties.GatewayAddresses.Count > 0);
    }

    /// <summary>
    /// Connecting a UDP socket sends nothing; it only makes the system pick the local address, and
    /// so the interface, that traffic to the endpoint would leave through.
    /// </summary>
    private static NetworkAdapterMetadata? FindBestInterface(IEnumerable<NetworkInterface> adapters, string endpointAddress)
    {
        if (!IPAddress.TryParse(endpointAddress, out var endpoint))
        {
            return null;
        }

        try
        {
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(endpoint, 53);
            var localAddress = ((IPEndPoint)socket.LocalEndPoint!).Address;
            var adapter = adapters.FirstOrDefault(item =>
                item.GetIPProperties().UnicastAddresses.Any(unicast => unicast.Address.Equals(localAddress)));
            return adapter is null ? null : ReadMetadata(adapter);
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
