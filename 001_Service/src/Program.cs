/*
 * Builds a generic host that runs as a Windows service and registers configuration storage,
 * rotating diagnostic logs, failure diagnostics, process launching and orphan cleanup, HTTP tunnel
 * verification, the SingBoxRuntimeHost, a named pipe server and the Worker hosted service. The
 * install, state and logs paths are all derived from the executable's base directory. Main blocks
 * in Run until the host stops.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VpnAgent.Service;
using VpnAgent.Service.Diagnostics;
using VpnAgent.Service.Tunnel;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        var baseDirectory = AppContext.BaseDirectory;
        var installRoot = ServicePathResolver.GetInstallRootPath(baseDirectory);
        var stateRoot = ServicePathResolver.GetStateRootPath(baseDirectory);
        var logsRoot = ServicePathResolver.GetLogsRootPath(baseDirectory);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "VpnAgentService";
        });

        // ConfigStore receives both roots: writable state and the install location.
        builder.Services.AddSingleton(_ => new ConfigStore(stateRoot, installRoot));
        // The size limit is 5 * 1024 * 1024 = 5,242,880 bytes.
        builder.Services.AddSingleton<IDiagnosticLog>(_ =>
            new RotatingFileLog(logsRoot, 5L * 1024 * 1024, 10));
        builder.Services.AddSingleton<ConfigDiagnosticsAnalyzer>();
        builder.Services.AddSingleton<FailureLogSanitizer>();
        builder.Services.AddSingleton<WindowsNetworkSnapshotProvider>();
        // Forwarding to the concrete registration makes both resolve to one shared instance;
        // registering the interface with its own implementation type would create a second one.
        builder.Services.AddSingleton<INetworkSnapshotProvider>(sp => sp.GetRequiredService<WindowsNetworkSnapshotProvider>());
        builder.Services.AddSingleton<IFailureLogTailSource, DiagnosticFileTailSource>();
        builder.Services.AddSingleton<FailureDiagnosticCollector>();
        builder.Services.AddSingleton<IFailureDiagnosticCollector>(sp => sp.GetRequiredService<FailureDiagnosticCollector>());
        builder.Services.AddSingleton<IFailureDiagnosticSnapshotProvider>(sp => sp.GetRequiredService<FailureDiagnosticCollector>());
        builder.Services.AddSingleton<IProcessLauncher, ProcessLauncher>();
        builder.Services.AddSingleton<IOrphanProcessCatalog, SystemOrphanProcessCatalog>();
        builder.Services.AddSingleton<IOrphanProcessCleaner, ProcessOrphanProcessCleaner>();
        builder.Services.AddSingleton<IHttpTunnelProbe>(_ =>
        {
            // Disabling the proxy sends probe traffic directly instead of through a system proxy.
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
            };

            // HttpClient's built-in timeout is turned off, so time limits must come from callers;
            // the verifier below is given 12 seconds.
            var client = new HttpClient(handler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };

            return new HttpTunnelProbe(client);
        });
        builder.Services.AddSingleton<ITunnelVerifier>(services =>
        {
            var primaryProbe = services.GetRequiredService<IHttpTunnelProbe>();
            // The curl-based probe is optional and passed as null where it is unavailable.
            var windowsCurlProbe = WindowsCurlTunnelProbe.IsAvailable
                ? new WindowsCurlTunnelProbe()
                : null;

            return new HttpTunnelVerifier(
                verificationHttpProbe: primaryProbe, timeoutSeconds: 12, windowsCurlProbe: windowsCurlProbe);
        });
        builder.Services.AddSingleton<SingBoxRuntimeHost>();
        builder.Services.AddSingleton<IRuntimeStatusProvider>(sp => sp.GetRequiredService<SingBoxRuntimeHost>());
        builder.Services.AddSingleton<NamedPipeServer>();
        builder.Services.AddHostedService<Worker>();

        var host = builder.Build();
        host.Run();
    }
}
