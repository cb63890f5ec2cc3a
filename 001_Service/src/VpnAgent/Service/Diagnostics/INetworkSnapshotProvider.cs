namespace VpnAgent.Service.Diagnostics;

public interface INetworkSnapshotProvider
{
    NetworkStageSnapshot Capture(string stage, string endpointAddress);
}
