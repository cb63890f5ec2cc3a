using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using VpnAgent.Service.Diagnostics;

namespace VpnAgent.Service;

/// <summary>
/// Serves the tray's pipe: each connection sends one request line and gets one reply line, and
/// several connections are served at once. Requests are "status", "diagnostics", and JSON with
/// the action "connect" (config, singBox) or "disconnect".
/// </summary>
public sealed class NamedPipeServer
{
    private const string DefaultPipeName = "VpnAgent";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly SingBoxRuntimeHost _runtimeHost;
    private readonly IRuntimeStatusProvider _statusProvider;
    private readonly IFailureDiagnosticSnapshotProvider _snapshotProvider;
    private readonly IDiagnosticLog _diagnosticLog;
    private readonly string _pipeName;

    public NamedPipeServer(
        SingBoxRuntimeHost runtimeHost,
        IRuntimeStatusProvider statusProvider,
        IFailureDiagnosticSnapshotProvider snapshotProvider,
        IDiagnosticLog diagnosticLog,
        IConfiguration configuration)
    {
        _runtimeHost = runtimeHost;
        _statusProvider = statusProvider;
        _snapshotProvider = snapshotProvider;
        _diagnosticLog = diagnosticLog;
        _pipeName = configuration["PipeName"] ?? DefaultPipeName;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The next instance is created before the accepted one is served, so one always waits.
        var pipe = CreatePipe();
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }

            var connected = pipe;
            pipe = CreatePipe();
            _ = ServeAsync(connected, cancellationToken);
        }
    }

    /// <summary>
    /// On Windows the service runs as LocalSystem, so the pipe grants the signed-in user's tray
    /// read and write access.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(
                _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var request = await reader.ReadLineAsync(cancellationToken);
                await writer.WriteLineAsync(await HandleAsync(request ?? string.Empty, cancellationToken));
            }
            catch (Exception exception)
            {
                _diagnosticLog.Write($"Pipe request failed: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// A request that fails, or that is not understood, is answered with the current status and
    /// the error.
    /// </summary>
    private async Task<string> HandleAsync(string request, CancellationToken cancellationToken)
    {
        try
        {
            switch (request.Trim())
            {
                case "status":
                    return JsonSerializer.Serialize(_statusProvider.GetStatus(), JsonOptions);
                case "diagnostics":
                    return JsonSerializer.Serialize(_snapshotProvider.GetLatestSnapshot(), JsonOptions);
            }

            using var document = JsonDocument.Parse(request);
            var root = document.RootElement;
            var status = root.GetProperty("action").GetString() switch
            {
                "connect" => await _runtimeHost.ConnectAsync(
                    root.GetProperty("config").GetString()!, root.GetProperty("singBox").GetString()!, cancellationToken),
                "disconnect" => await _runtimeHost.DisconnectAsync(cancellationToken),
                var action => _statusProvider.GetStatus() with { LastError = $"Unknown action: {action}." }
            };
            return JsonSerializer.Serialize(status, JsonOptions);
        }
        catch (Exception exception)
        {
            return JsonSerializer.Serialize(_statusProvider.GetStatus() with { LastError = exception.Message }, JsonOptions);
        }
    }
}
