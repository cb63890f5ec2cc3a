/*
 * End-to-end checks of the agent over its named pipe, using the sing-box binary from the test
 * output folder. The first test launches the built agent executable as its own process; the others
 * use the in-process Agent from Support.cs. All of them talk to the agent only through
 * AgentClient, as the tray does. The shared "sing-box processes" collection keeps these tests from
 * running alongside others that start or look up sing-box processes.
 */
using System.Diagnostics;
using VpnAgent.Service;
using VpnTrayApp.Services;

namespace VpnClient.Tests;

[Collection("sing-box processes")]
public sealed class AgentTests
{
    /// <summary>
    /// Minimal config with a tun inbound and one WireGuard peer on loopback, used by the connect
    /// tests.
    /// </summary>
    private const string Config = """
        {"inbounds":[{"type":"tun","tag":"tun-in"}],"outbounds":[{"type":"wireguard","peers":[{"address":"127.0.0.1","public_key":"abc"}]}]}
        """;

    [Fact]
    public async Task Start_EndsSingBoxLeftFromEarlierRun_AndServesStatus()
    {
        var configPath = Path.Combine(TestPaths.NewTempFolder(), "config.json");
        File.WriteAllText(configPath, Config);
        // A sing-box started before the agent acts as a process left from an earlier run, which
        // the agent is expected to end when it starts.
        using var orphan = Process.Start(TestPaths.SingBox, ["run", "-c", configPath])!;
        var pipeName = "vpn-agent-test-" + Guid.NewGuid().ToString("N");
        using var agent = Process.Start(
            Path.Combine(AppContext.BaseDirectory, "VpnAgent.Service"),
            ["--PipeName", pipeName, "--TunnelProbeUrl", "http://127.0.0.1:9/"])!;
        try
        {
            IAgentClient client = new AgentClient(new AppClientOptions("http://api.test/", pipeName));
            var status = await client.GetStatusAsync();
            // The agent may not be listening yet, so status is polled up to 20 more times until
            // LastError clears.
            for (var attempt = 0; attempt < 20 && status.LastError is not null; attempt++)
            {
                status = await client.GetStatusAsync();
            }

            Assert.Null(status.LastError);
            Assert.False(status.IsRunning);
            Assert.Equal(ServicePathResolver.GetLogsRootPath(AppContext.BaseDirectory), status.LogDirectory);
            // Waiting up to five seconds for the earlier process to exit shows the agent's cleanup
            // ran.
            Assert.True(orphan.WaitForExit(5000));
        }
        finally
        {
            // Killing in finally keeps a failed assertion from leaving the agent process running.
            agent.Kill();
        }
    }

    [Fact]
    public async Task Connect_AnsweredProbe_IsConnected_AndDisconnectEndsSingBox()
    {
        using var probe = new ProbeServer();
        await using var agent = new Agent(probe.Url);

        // Connect, status and disconnect run in this order; the status taken in between must equal
        // the connect result field for field.
        var connected = await agent.Client.ConnectAsync(Config);
        var status = await agent.Client.GetStatusAsync();
        var disconnected = await agent.Client.DisconnectAsync();

        Assert.True(connected.IsRunning && connected.IsTunnelConnected, connected.LastError);
        Assert.Equal(connected, status);
        Assert.EndsWith("client-config.json", status.ConfigPath);
        Assert.False(disconnected.IsRunning);
        Assert.Equal("disconnected", disconnected.TunnelState);
        // The process id from the connect result must no longer belong to any running sing-box.
        Assert.DoesNotContain(Process.GetProcessesByName("sing-box"), process => process.Id == connected.ProcessId);
    }

    [Fact]
    public async Task Connect_UnansweredProbe_Fails_LeavesSnapshot_AndStatusAnswersMeanwhile()
    {
        // Nothing listens on a fresh free port, so the probe goes unanswered; timeoutSeconds of 3
        // leaves time to observe the verifying state.
        await using var agent = new Agent($"http://127.0.0.1:{TestPaths.FreePort()}/", timeoutSeconds: 3);

        // Not awaited, so status can be read while the connect is still verifying.
        var connecting = agent.Client.ConnectAsync(Config);
        var during = await agent.Client.GetStatusAsync();
        // Polls up to 40 times at 50 ms for the verifying state.
        for (var attempt = 0; attempt < 40 && during.TunnelState != "verifying"; attempt++)
        {
            await Task.Delay(50);
            during = await agent.Client.GetStatusAsync();
        }

        var failed = await connecting;
        var snapshot = await agent.Client.GetFailureDiagnosticsAsync();

        Assert.Equal("verifying", during.TunnelState);
        Assert.True(during.IsRunning);
        Assert.True(failed.IsTunnelFailed);
        Assert.False(failed.IsRunning);
        Assert.Equal("probe_timeout", failed.DiagnosticCode);
        Assert.Equal("probe_timeout", snapshot.DiagnosticCode);
        Assert.Equal(during.ProcessId, snapshot.ProcessId);
        // The snapshot holds network stages in the order before_start, before_stop, after_stop,
        // each with at least one active adapter, and lo as the best interface at start.
        Assert.Equal(["before_start", "before_stop", "after_stop"], snapshot.NetworkStages.Select(stage => stage.Stage));
        Assert.All(snapshot.NetworkStages, stage => Assert.NotEmpty(stage.ActiveAdapters));
        Assert.Equal("lo", snapshot.NetworkStages[0].BestInterfaceName);
        Assert.Contains(snapshot.SanitizedLogTail, line => line.Contains("sing-box: INFO"));
        // The tail includes sing-box output, but the loopback address in it has been masked.
        Assert.DoesNotContain(snapshot.SanitizedLogTail, line => line.Contains("127.0.0.1"));
    }

    [Fact]
    public async Task Connect_SingBoxExitsOnConfig_FailsWithItsErrorInTheSnapshot()
    {
        await using var agent = new Agent("http://127.0.0.1:9/");

        // A non-JSON config makes sing-box exit, so the failure is process_exited and the
        // fingerprint is empty because the analyzer could not parse the config.
        var failed = await agent.Client.ConnectAsync("not json");
        var snapshot = await agent.Client.GetFailureDiagnosticsAsync();

        Assert.Equal("process_exited", failed.DiagnosticCode);
        Assert.Equal("failed", failed.TunnelState);
        Assert.Equal(string.Empty, snapshot.ConfigFingerprint);
        Assert.Contains(snapshot.SanitizedLogTail, line => line.Contains("sing-box: FATAL"));
    }
}
