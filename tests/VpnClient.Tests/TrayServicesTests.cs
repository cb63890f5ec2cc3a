/*
 * Tests the tray's update, diagnostics-upload and string services without the full view-model
 * flow. Update tests serve a manifest and a package from Tray.Api, then check
 * ClientUpdateService's state and the file left in the client folder. Diagnostics tests drive
 * ClientDiagnosticsService and FailureDiagnosticsPublisher against the same routed API and read
 * the ClientDiagnosticQueue afterwards. The last test reads MainViewModel.cs from the repository
 * to check both string files.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using VpnTrayApp.Models;
using VpnTrayApp.Services;

namespace VpnClient.Tests;

public sealed class TrayServicesTests
{
    /// <summary>
    /// Package body; its length is the manifest size and its hash the digest a valid manifest
    /// carries.
    /// </summary>
    private const string Installer = "installer bytes";
    /// <summary>
    /// A digest the installer bytes do not hash to, used where the package must be rejected or
    /// never fetched.
    /// </summary>
    private const string WrongSha256 = "0B8B9D6ADB5E0E3EF97F8D0E1D1DE8D0FC6C9A3A1E0A0C1AB1B4F7E3E3AB8A41";

    /// <summary>
    /// Sets both routes on the given Tray and returns a service over its client and folder; the
    /// manifest's package URL points at the routed package path.
    /// </summary>
    private static ClientUpdateService UpdateWithManifest(Tray tray, string version, string sha256)
    {
        tray.Api.On("GET /api/client/update/manifest", HttpStatusCode.OK,
            new ClientUpdateManifest(version, "setup.exe", "http://api.test/api/client/update/package", sha256, Installer.Length));
        tray.Api.On("GET /api/client/update/package", HttpStatusCode.OK, Installer);
        return new ClientUpdateService(tray.ApiClient, tray.Root);
    }

    [Fact]
    public async Task Update_ShaMismatch_FailsAndDropsTheFile()
    {
        var tray = new Tray();
        var updates = UpdateWithManifest(tray, "2.0.0", WrongSha256);

        // The manifest version is newer, so the package is downloaded and then rejected on its
        // hash.
        await updates.CheckForUpdatesAsync();

        Assert.Equal(ClientUpdateStage.Failed, updates.CurrentState.Stage);
        Assert.Contains("SHA-256", updates.CurrentState.ErrorDetail);
        // The rejected download is removed from the client folder.
        Assert.False(File.Exists(Path.Combine(tray.Root, "setup.exe")));
    }

    [Fact]
    public async Task Update_ReadyInstaller_IsFoundAgainAfterRestart_UnlessItChanged()
    {
        var tray = new Tray();
        // Uppercase hex from Convert.ToHexString, the digest of exactly the bytes the route
        // serves.
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Installer)));
        await UpdateWithManifest(tray, "2.0.0", sha256).CheckForUpdatesAsync();

        // A new service over the same folder acts as a restart, and InitializeAsync must find the
        // verified installer on disk.
        var restarted = new ClientUpdateService(tray.ApiClient, tray.Root);
        await restarted.InitializeAsync();
        // Appending bytes changes the file's hash, so a later service must not offer it.
        File.AppendAllText(Path.Combine(tray.Root, "setup.exe"), "tampered");
        var tampered = new ClientUpdateService(tray.ApiClient, tray.Root);
        await tampered.InitializeAsync();

        Assert.True(restarted.CurrentState.IsReadyToInstall);
        Assert.Equal("2.0.0", restarted.CurrentState.Manifest!.Version);
        // Stage None means the changed file is ignored rather than reported as a failure.
        Assert.Equal(ClientUpdateStage.None, tampered.CurrentState.Stage);
    }

    [Fact]
    public async Task Update_ManifestNotNewer_IsNone_WithoutDownload()
    {
        var tray = new Tray();
        // Version 1.0.0 is not newer, so nothing is downloaded and the wrong digest never matters.
        var updates = UpdateWithManifest(tray, "1.0.0", WrongSha256);

        await updates.CheckForUpdatesAsync();

        Assert.Equal(ClientUpdateStage.None, updates.CurrentState.Stage);
        Assert.Equal(0, tray.Api.Count("GET /api/client/update/package"));
    }

    [Fact]
    public async Task Diagnostics_SentAndDropped_KeptWhileRefusedOrWithoutToken()
    {
        var tray = new Tray();
        var queue = new ClientDiagnosticQueue();
        // The cast relies on ApiClient also implementing the sender interface.
        using var diagnostics = new ClientDiagnosticsService(queue, (IClientDiagnosticsSender)tray.ApiClient);
        string? token = null;
        // The token is read through a delegate on every flush, so changing the local variable
        // changes what the next flush sees.
        diagnostics.Start(() => token);
        await diagnostics.RecordAsync("app", "info", "app_started", "Started.");

        // With a null token the flush sends no request.
        await diagnostics.FlushAsync();
        var sentWithoutToken = tray.Api.Requests.Count;
        token = "token-1";
        // A 401 from the server leaves the event in the queue.
        tray.Api.On("POST /api/client/diagnostics/events", HttpStatusCode.Unauthorized);
        await diagnostics.FlushAsync();
        var keptWhenRefused = queue.Peek().Count;
        tray.Api.On("POST /api/client/diagnostics/events", HttpStatusCode.OK);
        // After a 200 the queue is empty, and the last request carries the token in
        // X-Device-Token.
        await diagnostics.FlushAsync();

        Assert.Equal((0, 1), (sentWithoutToken, keptWhenRefused));
        Assert.Empty(queue.Peek());
        var upload = tray.Api.Requests[^1];
        Assert.Equal("token-1", upload.Request.Headers.GetValues("X-Device-Token").Single());
        Assert.Contains("\"eventCode\":\"app_started\"", upload.Body);
    }

    [Fact]
    public async Task FailurePublisher_BatchReachesTheServerOncePerFailure()
    {
        var tray = new Tray();
        tray.Api.On("POST /api/client/diagnostics/events", HttpStatusCode.OK);
        var queue = new ClientDiagnosticQueue();
        using var diagnostics = new ClientDiagnosticsService(queue, (IClientDiagnosticsSender)tray.ApiClient);
        diagnostics.Start(() => "token-1");
        IFailureDiagnosticsPublisher publisher = new FailureDiagnosticsPublisher(queue, diagnostics);
        var adapter = new AgentNetworkAdapterSnapshot("eth0", 4, "Ethernet", "Up", true);
        // Three network stages, two with one adapter and one with none, and three log lines, one
        // of them blank.
        var snapshot = new AgentFailureDiagnosticSnapshot("failure-1", "ABC", null, true, "probe_timeout", 42,
            [new("before_start", "eth0", 4, [adapter]), new("before_stop", "eth0", 4, [adapter]), new("after_stop", "eth0", 4, [])],
            ["line one", " ", "line two"]);

        await publisher.PublishAsync(snapshot);
        // The same snapshot, with the same failure id, is published twice but must reach the
        // server only once.
        await publisher.PublishAsync(snapshot);

        var upload = JsonDocument.Parse(tray.Api.Requests.Single().Body).RootElement.GetProperty("events");
        // One summary, then each stage followed by its adapter events, then one event per
        // non-blank log line: 1 + 2 + 2 + 1 + 2 = 8 events.
        Assert.Equal(
            ["failure_summary", "network_snapshot", "network_adapter", "network_snapshot", "network_adapter", "network_snapshot", "agent_log_tail", "agent_log_tail"],
            upload.EnumerateArray().Select(item => item.GetProperty("eventCode").GetString()));
        Assert.Empty(queue.Peek());
    }

    [Fact]
    public void Strings_BothLanguagesHoldEveryKeyTheViewModelUses()
    {
        var source = File.ReadAllText(TestPaths.RepoFile("002_VpnTrayApp", "src", "ViewModels", "MainViewModel.cs"));
        // Any quoted literal of letters, a dot and further letters or dots, such as
        // "update.readyMessage", is taken as a resource key.
        var keys = Regex.Matches(source, "\"([a-zA-Z]+\\.[a-zA-Z.]+)\"").Select(match => match.Groups[1].Value).ToHashSet();

        foreach (var language in new[] { "en", "ru" })
        {
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", $"strings.{language}.json")))!;
            // Every key found in the source must exist in each language's file.
            Assert.Empty(keys.Except(strings.Keys));
            // Both update messages take a format argument, so each language must keep the
            // placeholder.
            Assert.Contains("{0}", strings["update.downloadingMessage"]);
            Assert.Contains("{0}", strings["update.readyMessage"]);
        }
    }
}
