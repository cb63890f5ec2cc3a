/*
 * Runs the tray's MainViewModel against an in-process Agent, so connect and disconnect go over the
 * real pipe and start a real sing-box. The config comes from a Tray route, and the probe is either
 * a ProbeServer that answers or a free port that does not.
 */
using System.Net;
using VpnTrayApp.Services;

namespace VpnClient.Tests;

/// <summary>
/// The tray's connect and disconnect through the real agent, which starts the sing-box stand-in.
/// </summary>
[Collection("sing-box processes")]
public sealed class TrayAgentTests
{
    /// <summary>
    /// Config served by the routed API, which the view model forwards to the agent on connect.
    /// </summary>
    private const string Config = """{"outbounds":[{"type":"wireguard","peers":[{"address":"127.0.0.1"}]}]}""";

    [Fact]
    public async Task Connect_SendsTheServersConfigToTheAgent_DisconnectStopsIt()
    {
        using var probe = new ProbeServer();
        await using var agent = new Agent(probe.Url);
        var tray = new Tray();
        tray.Api.On("GET /api/client/config", HttpStatusCode.OK, Config);
        var viewModel = await tray.CreateActivatedAsync(agent.Client);

        await viewModel.ConnectAsync();
        // Captured as a tuple before disconnecting, because disconnect changes every one of these
        // properties.
        var connected = (viewModel.IsConnected, viewModel.IsAgentRunning, viewModel.StatusMessage, viewModel.ConnectButtonLabel);
        await viewModel.DisconnectAsync();

        Assert.Equal((true, true, "Connected.", "Reconnect"), connected);
        Assert.Equal((false, false, "Ready to connect."), (viewModel.IsConnected, viewModel.IsAgentRunning, viewModel.StatusMessage));
    }

    [Fact]
    public async Task Connect_FailedTunnel_QueuesTheAgentsDiagnosticsForUpload()
    {
        // Nothing listens on the free port and the timeout is 1, so verification fails quickly
        // with probe_timeout.
        await using var agent = new Agent($"http://127.0.0.1:{TestPaths.FreePort()}/", timeoutSeconds: 1);
        var tray = new Tray();
        tray.Api.On("GET /api/client/config", HttpStatusCode.OK, Config);
        var queue = new ClientDiagnosticQueue();
        var viewModel = await tray.CreateActivatedAsync(agent.Client, new FailureDiagnosticsPublisher(queue));

        await viewModel.ConnectAsync();

        Assert.True(viewModel.IsTunnelFailed);
        Assert.Equal("The VPN started, but the tunnel does not carry traffic.", viewModel.StatusMessage);
        var events = queue.Peek();
        // Exactly one failure_summary is queued, and the network_snapshot events keep the stage
        // order of the agent's snapshot.
        Assert.Equal("probe_timeout", events.Single(item => item.EventCode == "failure_summary").Details!["diagnosticCode"]);
        Assert.Equal(
            ["before_start", "before_stop", "after_stop"],
            events.Where(item => item.EventCode == "network_snapshot").Select(item => item.Details!["snapshotStage"]));
        Assert.Contains(events, item => item.EventCode == "network_adapter");
        Assert.Contains(events, item => item.EventCode == "agent_log_tail");
    }
}
