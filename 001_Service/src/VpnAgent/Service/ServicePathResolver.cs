namespace VpnAgent.Service;

/// <summary>
/// The install root is the service's own folder, which holds runtime/sing-box. The state and logs
/// roots lie under CommonApplicationData/VPNClient, whose logs folder the tray opens by default.
/// </summary>
public static class ServicePathResolver
{
    public static string GetInstallRootPath(string baseDirectory) => Path.GetFullPath(baseDirectory);

    public static string GetStateRootPath(string baseDirectory) => Path.Combine(DataRootPath, "state");

    public static string GetLogsRootPath(string baseDirectory) => Path.Combine(DataRootPath, "logs");

    private static string DataRootPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPNClient");
}
