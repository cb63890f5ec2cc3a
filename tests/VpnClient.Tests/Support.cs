/*
 * Shared test support. TestPaths handles temp folders, repository lookups, PATH setup, polling and
 * free ports. RouteHandler and FakeAgentClient replace the server API and the agent, while Tray
 * and Agent wire the real tray and agent classes together over temp folders. ProbeServer answers
 * probes on loopback, and the collection definition serialises tests that touch sing-box. Tray
 * tests set routes on Tray.Api or Tray.PrivateApi before calling view-model methods, then read
 * RouteHandler.Requests to see what was sent; an Agent must be disposed so its tunnel is
 * disconnected before its pipe server stops.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using VpnAgent.Service;
using VpnAgent.Service.Diagnostics;
using VpnAgent.Service.Tunnel;
using VpnTrayApp.Models;
using VpnTrayApp.Services;
using VpnTrayApp.ViewModels;

namespace VpnClient.Tests;

internal static class TestPaths
{
    /// <summary>
    /// The sing-box executable is expected next to the test binaries, with no extension.
    /// </summary>
    public static string SingBox => Path.Combine(AppContext.BaseDirectory, "sing-box");

    public static string NewTempFolder()
    {
        // A GUID suffix gives every call a folder of its own; nothing here deletes these folders.
        var path = Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string RepoFile(params string[] parts)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first ancestor holding VpnClient.slnx, which
        // is taken as the repository root.
        while (!File.Exists(Path.Combine(folder.FullName, "VpnClient.slnx")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine([folder.FullName, .. parts]);
    }

    /// <summary>
    /// Puts stubs/ first on PATH, as the README asks for runs here, so that cmd.exe and xdg-open are
    /// the stand-ins.
    /// </summary>
    public static void UseStubs()
    {
        var stubs = RepoFile("stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Checking the prefix keeps repeated calls from adding the folder to PATH again.
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a
        // condition that never held fails the test.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The test's own server double: answers ApiClient's requests from the routes a test sets, by
/// "METHOD /path", and records every request with its body.
/// </summary>
internal sealed class RouteHandler : HttpMessageHandler
{
    /// <summary>
    /// Keyed by "METHOD /path"; a later On for the same route replaces the earlier answer, which
    /// tests use to change a reply partway through.
    /// </summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _routes = [];

    public List<(string Route, string Body, HttpRequestMessage Request)> Requests { get; } = [];

    public RouteHandler On(string route, HttpStatusCode status, object? body = null)
    {
        // A factory instead of one response, so every matching request gets a fresh message; a
        // string body is sent as raw text and anything else as JSON.
        _routes[route] = () => new HttpResponseMessage(status)
        {
            Content = body is string text ? new StringContent(text) : JsonContent.Create(body)
        };
        return this;
    }

    public int Count(string route) => Requests.Count(request => request.Route == route);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only AbsolutePath forms the key, so query strings do not affect routing.
        var route = $"{request.Method} {request.RequestUri!.AbsolutePath}";
        // The body is captured as text, or as an empty string when there is no content, before
        // answering, so tests can assert on it afterwards.
        Requests.Add((route, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken), request));
        // Requests to routes that were never set get 404 instead of an exception.
        return _routes.TryGetValue(route, out var respond) ? respond() : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

internal sealed class FakeAgentClient : IAgentClient
{
    /// <summary>
    /// Starts disconnected with no process and a fixed log directory; tests replace Status to
    /// report a running tunnel.
    /// </summary>
    public AgentRuntimeStatus Status { get; set; } = new(false, null, null, null, "disconnected", null, "/var/log/vpn-agent");

    public Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(Status);

    /// <summary>
    /// Tests using this fake never connect, so any call fails at once.
    /// </summary>
    public Task<AgentRuntimeStatus> ConnectAsync(string configPayload, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<AgentRuntimeStatus> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Only IsRunning and TunnelState change; the other fields, such as the process id, are
        // kept.
        Status = Status with { IsRunning = false, TunnelState = "disconnected" };
        return Task.FromResult(Status);
    }

    public Task<AgentFailureDiagnosticSnapshot> GetFailureDiagnosticsAsync(CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}

/// <summary>
/// The tray's own classes joined as App joins them, over a temporary client folder, with the test's
/// server doubles behind ApiClient.
/// </summary>
internal sealed class Tray
{
    /// <summary>
    /// Holds sessions, settings and update downloads for this Tray instance alone.
    /// </summary>
    public string Root { get; } = TestPaths.NewTempFolder();

    public RouteHandler Api { get; } = new();

    public RouteHandler PrivateApi { get; } = new();

    public IApiClient ApiClient { get; }

    public ISessionStore Sessions { get; }

    public bool ExitRequested { get; private set; }

    public Tray()
    {
        // Separate handlers behind the public and private base addresses let a test tell which API
        // the client called.
        ApiClient = new ApiClient(
            new HttpClient(Api) { BaseAddress = new Uri("http://api.test/") },
            new HttpClient(PrivateApi) { BaseAddress = new Uri("http://private.test/") });
        Sessions = new LocalSessionStore(Root);
    }

    /// <summary>
    /// Account response shared by the activation, promo and claim routes; accessState defaults to
    /// active.
    /// </summary>
    public static ActivateResponse Account(string accessState = "active") =>
        new("token-1", "Ann", accessState, new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc));

    public MainViewModel CreateViewModel(
        IAgentClient? agent = null,
        IClientUpdateService? updates = null,
        IInstallerLaunchService? installer = null,
        IDiagnosticsFolderService? folder = null,
        IClientDiagnostics? diagnostics = null,
        IFailureDiagnosticsPublisher? publisher = null)
    {
        // Optional services pass through as given, null included, except the agent, which falls
        // back to FakeAgentClient; the exit callback only records that exit was asked for.
        return new MainViewModel(
            ApiClient,
            agent ?? new FakeAgentClient(),
            Sessions,
            new LocalizationService(new LocalClientSettingsStore(Root)),
            updates,
            installer,
            () => ExitRequested = true,
            folder,
            diagnostics,
            publisher);
    }

    public async Task<MainViewModel> CreateActivatedAsync(IAgentClient? agent = null, IFailureDiagnosticsPublisher? publisher = null)
    {
        // A saved session plus an active status route make InitializeAsync end in the activated
        // state without any activation call.
        await Sessions.SaveSessionAsync(new ClientSession("token-1", "device-1", "Ann"));
        Api.On("GET /api/client/status", HttpStatusCode.OK, new StatusResponse("Ann", "PC-1", "active", Account().ExpiresAtUtc));
        var viewModel = CreateViewModel(agent, publisher: publisher);
        await viewModel.InitializeAsync();
        return viewModel;
    }
}

/// <summary>
/// The agent's classes joined as Program.cs joins them, over temporary folders, serving a pipe of
/// its own.
/// </summary>
internal sealed class Agent : IAsyncDisposable
{
    /// <summary>
    /// Cancelled only in DisposeAsync, to stop the pipe server.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _serving;

    public Agent(string probeUrl, int timeoutSeconds = 12)
    {
        var root = TestPaths.NewTempFolder();
        // PipeName is read here before its declaration, but its initializer has already run
        // because property initializers run before the constructor body.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["PipeName"] = PipeName, ["TunnelProbeUrl"] = probeUrl })
            .Build();
        // Log files of 5 MB each, ten files at most.
        Log = new RotatingFileLog(Path.Combine(root, "logs"), 5L * 1024 * 1024, 10);
        // The tail source, cleaner, launcher and host all share one log, so lines written by any
        // of them can appear in a snapshot's tail.
        var collector = new FailureDiagnosticCollector(
            new ConfigDiagnosticsAnalyzer(), new FailureLogSanitizer(), new WindowsNetworkSnapshotProvider(), new DiagnosticFileTailSource(Log));
        // The verifier gets no fallback probe here, so an unanswered probe ends as probe_timeout.
        Host = new SingBoxRuntimeHost(
            new ConfigStore(Path.Combine(root, "state"), root),
            collector,
            new ProcessOrphanProcessCleaner(new SystemOrphanProcessCatalog(), Log),
            new ProcessLauncher(Log),
            new HttpTunnelVerifier(new HttpTunnelProbe(new HttpClient()), timeoutSeconds),
            Log,
            configuration);
        // Serving starts in the constructor and runs until _stopping is cancelled.
        _serving = new NamedPipeServer(Host, Host, collector, Log, configuration).RunAsync(_stopping.Token);
    }

    public string PipeName { get; } = "vpn-agent-test-" + Guid.NewGuid().ToString("N");

    public RotatingFileLog Log { get; }

    public SingBoxRuntimeHost Host { get; }

    /// <summary>
    /// The tray's client of this agent, with the sing-box stand-in as its bundled sing-box.
    /// </summary>
    public IAgentClient Client => new AgentClient(new AppClientOptions("http://api.test/", PipeName, TestPaths.SingBox));

    public async ValueTask DisposeAsync()
    {
        // Disconnecting first ends any sing-box before the pipe stops; awaiting _serving
        // afterwards lets server exceptions surface in the test.
        await Host.DisconnectAsync(CancellationToken.None);
        _stopping.Cancel();
        await _serving;
    }
}

/// <summary>
/// A loopback HTTP server that answers every request with 204, standing where the tunnel's probe
/// URL would be.
/// </summary>
internal sealed class ProbeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public ProbeServer()
    {
        // Bound to a free loopback port taken from FreePort.
        Url = $"http://127.0.0.1:{TestPaths.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The answer loop runs in the background until the listener is closed.
        _ = AnswerAsync();
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();

    private async Task AnswerAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Every request gets status 204 with an empty body.
            context.Response.StatusCode = 204;
            context.Response.Close();
        }
    }
}

/// <summary>
/// Tests in this collection never run in parallel with other tests, since they start real processes
/// and look up sing-box by name.
/// </summary>
[CollectionDefinition("sing-box processes", DisableParallelization = true)]
public sealed class SingBoxProcessCollection;
