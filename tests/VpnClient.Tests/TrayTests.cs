/*
 * Drives MainViewModel through the Tray helper, with RouteHandler answering the API and
 * FakeAgentClient in place of the agent. Each test checks both what the view model shows and what
 * it sent or stored. Every test builds its own Tray, so sessions, pending requests and settings
 * live in a fresh folder. State a test needs is saved through Tray.Sessions or
 * LocalClientSettingsStore before the view model is created, and InitializeAsync is what loads it.
 * The update and diagnostics-folder tests first put the stubs folder on PATH, so the installer and
 * folder launches run local scripts.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VpnTrayApp.Models;
using VpnTrayApp.Services;

namespace VpnClient.Tests;

public sealed class TrayTests
{
    /// <summary>
    /// Shared expiry for sessions, access requests and status responses.
    /// </summary>
    private static readonly DateTime Expiry = new(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Initialize_LoadsLanguageSessionAndRequest_ReadsAgent_AndChecksUpdates()
    {
        var tray = new Tray();
        // The saved language ru must be applied by InitializeAsync, before any selection.
        await new LocalClientSettingsStore(tray.Root).SaveSettingsAsync(new ClientSettings("ru"), default);
        await tray.Sessions.SaveSessionAsync(new ClientSession("token-1", "device-1", "Ann"));
        await tray.Sessions.SavePendingAccessRequestAsync(new PendingAccessRequest(Guid.NewGuid(), "secret", Expiry));
        tray.Api.On("GET /api/client/status", HttpStatusCode.OK, new StatusResponse("Ann", "PC-1", "active", Expiry));
        // The agent reports a running process with tunnel state connected.
        var agent = new FakeAgentClient { Status = new(true, "/state/client-config.json", 42, null, "connected", null, "/logs") };
        // The manifest route is never set, so the update check gets 404; the test only counts that
        // the manifest was requested once.
        var viewModel = tray.CreateViewModel(agent, new ClientUpdateService(tray.ApiClient, tray.Root));

        await viewModel.InitializeAsync();

        Assert.True(viewModel.IsRussianSelected);
        Assert.Equal("VPN-клиент", viewModel.AppTitle);
        Assert.True(viewModel.IsActivated);
        Assert.Equal(("Ann", "PC-1", ClientState.Active), (viewModel.DisplayName, viewModel.DeviceName, viewModel.CurrentState));
        // Expiry formatted as year-month-day, hours and minutes, with a UTC suffix.
        Assert.Equal("2027-01-31 00:00 UTC", viewModel.ExpiresAtLabel);
        Assert.True(viewModel.HasPendingAccessRequest);
        Assert.True(viewModel.IsConnected);
        Assert.Equal("connected", viewModel.VisualStateName);
        Assert.Equal(1, tray.Api.Count("GET /api/client/update/manifest"));
    }

    [Fact]
    public async Task Activate_RefusesEmptyGuidAndPrefixlessKeysBeforeAnyCall_ThenActivates()
    {
        var tray = new Tray();
        tray.Api.On("POST /api/client/activate", HttpStatusCode.OK, Tray.Account());
        var viewModel = tray.CreateViewModel();
        await viewModel.InitializeAsync();

        // Each bad key is refused locally with its own message: a blank key, a bare 32-digit GUID,
        // and a key without the vpn_ prefix.
        foreach (var (key, message) in new[]
                 {
                     (" ", "Enter an activation key."),
                     (Guid.NewGuid().ToString("N"), "This looks like a user id, not an activation key."),
                     ("key-1", "An activation key starts with vpn_.")
                 })
        {
            viewModel.ActivationKey = key;
            await viewModel.ActivateAsync();
            Assert.Equal(message, viewModel.StatusMessage);
        }

        // None of the three refused keys reached the server.
        Assert.Empty(tray.Api.Requests);
        // Surrounding spaces are trimmed before sending, and the prefix check ignores case, since
        // VPN_ passes.
        viewModel.ActivationKey = " VPN_Key1 ";
        await viewModel.ActivateAsync();

        Assert.Contains("\"activationKey\":\"VPN_Key1\"", tray.Api.Requests.Single().Body);
        Assert.True(viewModel.IsActivated);
        // Success clears the key box and saves the returned token as the session.
        Assert.Equal(string.Empty, viewModel.ActivationKey);
        Assert.Equal("Activation complete.", viewModel.StatusMessage);
        Assert.Equal("token-1", (await tray.Sessions.LoadSessionAsync())!.DeviceToken);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, ClientState.Blocked, "This key is blocked or has expired.")]
    [InlineData(HttpStatusCode.Unauthorized, ClientState.Error, "Activation failed.")]
    [InlineData(HttpStatusCode.BadGateway, ClientState.Error, "Activation failed: Activation request failed with status 502.")]
    public async Task Activate_RefusedByServer_ShowsWhy(HttpStatusCode status, ClientState state, string message)
    {
        var tray = new Tray();
        tray.Api.On("POST /api/client/activate", status);
        var viewModel = tray.CreateViewModel();
        viewModel.ActivationKey = "vpn_key";

        await viewModel.ActivateAsync();

        Assert.Equal((state, message), (viewModel.CurrentState, viewModel.StatusMessage));
        Assert.False(viewModel.IsActivated);
        // A refused activation saves no session.
        Assert.Null(await tray.Sessions.LoadSessionAsync());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true, "Promo code redeemed.")]
    [InlineData(HttpStatusCode.BadRequest, false, "The promo code is not valid.")]
    public async Task RedeemPromoCode_ActivatesOrSaysTheCodeIsInvalid(HttpStatusCode status, bool activated, string message)
    {
        var tray = new Tray();
        // Only the 200 case carries an account body.
        tray.Api.On("POST /api/client/promo/redeem", status, status == HttpStatusCode.OK ? Tray.Account() : null);
        var viewModel = tray.CreateViewModel();
        viewModel.PromoCode = " SPRING ";
        viewModel.PromoContact = "ann@example.test";

        await viewModel.RedeemPromoCodeAsync();

        // The promo code is trimmed before it is sent.
        Assert.Contains("\"promoCode\":\"SPRING\"", tray.Api.Requests.Single().Body);
        Assert.Equal((activated, message), (viewModel.IsActivated, viewModel.StatusMessage));
    }

    [Fact]
    public async Task RequestAccess_KeepsTheRequest_ApprovedCheckClaimsIt()
    {
        var tray = new Tray();
        var id = Guid.NewGuid();
        tray.Api.On("POST /api/client/access-requests", HttpStatusCode.OK, new CreateAccessRequestResponse(id, "s3cret", "pending", Expiry));
        var viewModel = tray.CreateViewModel();

        await viewModel.RequestAccessAsync();
        // Routes are replaced between checks to move the request from pending to Approved; the
        // capitalised status still counts as approved.
        tray.Api.On($"GET /api/client/access-requests/{id}", HttpStatusCode.OK, new AccessRequestStatusResponse(id, "pending", "windows", Expiry, null, null, null));
        await viewModel.CheckAccessRequestAsync();
        var pendingMessage = viewModel.StatusMessage;
        tray.Api.On($"GET /api/client/access-requests/{id}", HttpStatusCode.OK, new AccessRequestStatusResponse(id, "Approved", "windows", Expiry, Expiry, "Ann", null));
        tray.Api.On($"POST /api/client/access-requests/{id}/claim", HttpStatusCode.OK, Tray.Account());
        await viewModel.CheckAccessRequestAsync();

        Assert.Equal("Your access request is still waiting for review.", pendingMessage);
        // The claim is the last request and authenticates with the secret from the create
        // response.
        Assert.Equal("s3cret", tray.Api.Requests[^1].Request.Headers.GetValues("X-Access-Request-Secret").Single());
        Assert.True(viewModel.IsActivated);
        Assert.False(viewModel.HasPendingAccessRequest);
        // A claimed request is removed from storage.
        Assert.Null(await tray.Sessions.LoadPendingAccessRequestAsync());
    }

    [Theory]
    [InlineData("expired", HttpStatusCode.OK, false, "The access request was rejected or has expired.")]
    [InlineData("claimed", HttpStatusCode.OK, false, "This device needs to be activated again.")]
    [InlineData("approved", HttpStatusCode.Accepted, true, "Your access request is still waiting for review.")]
    [InlineData("approved", HttpStatusCode.Forbidden, false, "This key is blocked or has expired.")]
    public async Task CheckAccessRequest_KeepsOrDropsTheRequestByItsStatus(string status, HttpStatusCode claim, bool kept, string message)
    {
        var tray = new Tray();
        var id = Guid.NewGuid();
        // Saved before the view model is built, so InitializeAsync loads the pending request.
        await tray.Sessions.SavePendingAccessRequestAsync(new PendingAccessRequest(id, "s3cret", Expiry));
        tray.Api.On($"GET /api/client/access-requests/{id}", HttpStatusCode.OK, new AccessRequestStatusResponse(id, status, "windows", Expiry, null, null, null));
        tray.Api.On($"POST /api/client/access-requests/{id}/claim", claim);
        var viewModel = tray.CreateViewModel();
        await viewModel.InitializeAsync();

        await viewModel.CheckAccessRequestAsync();

        Assert.Equal((kept, message), (viewModel.HasPendingAccessRequest, viewModel.StatusMessage));
        // The stored request and HasPendingAccessRequest must agree.
        Assert.Equal(kept, await tray.Sessions.LoadPendingAccessRequestAsync() is not null);
        Assert.False(viewModel.IsActivated);
    }

    [Fact]
    public async Task StoVerification_FromCyriNix_GrantsStoAccess()
    {
        var tray = new Tray();
        tray.Api.On("POST /api/client/sto-entitlements/redeem", HttpStatusCode.OK,
            new StoEntitlementResponse("token-1", "Ann", "active", Expiry, "STO_CLIENT"));
        var viewModel = tray.CreateViewModel();

        // The verification panel is opened first; the identifier is then trimmed and sent with its
        // type.
        viewModel.OpenCyriNixCommand.Execute(null);
        var opened = viewModel.IsStoVerificationOpen;
        viewModel.StoIdentifierType = "vin";
        viewModel.StoIdentifier = " WVWZZZ1JZXW000001 ";
        await viewModel.VerifyStoEntitlementAsync();

        Assert.True(opened);
        Assert.Contains("\"identifierType\":\"vin\",\"identifier\":\"WVWZZZ1JZXW000001\"", tray.Api.Requests.Single().Body);
        Assert.True(viewModel.IsActivated);
        // Success closes the panel.
        Assert.False(viewModel.IsStoVerificationOpen);
        Assert.Equal("Verified: access for service station clients is active.", viewModel.StatusMessage);
    }

    [Theory]
    [InlineData(HttpStatusCode.Conflict, "{\"type\":\"trial_unavailable\"}", "A trial is not available for this identifier.")]
    [InlineData(HttpStatusCode.Conflict, "{\"type\":\"verification_ambiguous\"}", "The identifier matches more than one client. Try another one.")]
    [InlineData(HttpStatusCode.Conflict, "not json", "This identifier cannot be used on this device.")]
    [InlineData(HttpStatusCode.BadRequest, "", "The identifier is not valid.")]
    [InlineData(HttpStatusCode.TooManyRequests, "", "Verification is unavailable right now. Try again later.")]
    public async Task StoVerification_Refused_ShowsWhy(HttpStatusCode status, string body, string message)
    {
        var tray = new Tray();
        tray.Api.On("POST /api/client/sto-entitlements/redeem", status, body);
        var viewModel = tray.CreateViewModel();
        // Only the identifier is set; its type stays at the view model's default.
        viewModel.StoIdentifier = "+79990000000";

        await viewModel.VerifyStoEntitlementAsync();

        Assert.Equal(message, viewModel.StatusMessage);
        Assert.False(viewModel.IsActivated);
    }

    [Fact]
    public async Task Refresh_WhileTunnelIsUp_FallsBackToThePrivateAddress()
    {
        var tray = new Tray();
        await tray.Sessions.SaveSessionAsync(new ClientSession("token-1", "device-1", "Ann"));
        // The public API refuses the token while the agent reports a running tunnel.
        tray.Api.On("GET /api/client/status", HttpStatusCode.Unauthorized);
        tray.PrivateApi.On("GET /api/client/status", HttpStatusCode.OK, new StatusResponse("Ann", "PC-1", "expired", Expiry));
        var agent = new FakeAgentClient { Status = new(true, null, 42, null, "connected", null, "/logs") };
        var viewModel = tray.CreateViewModel(agent);

        await viewModel.InitializeAsync();

        // The fallback reaches the private API with the same device token, shows its expired state
        // and keeps the session.
        Assert.Equal("token-1", tray.PrivateApi.Requests.Single().Request.Headers.GetValues("X-Device-Token").Single());
        Assert.Equal((ClientState.Expired, "Expired"), (viewModel.CurrentState, viewModel.AccessStateLabel));
        Assert.NotNull(await tray.Sessions.LoadSessionAsync());
    }

    [Fact]
    public async Task Refresh_TokenRejected_WithTunnelDown_ClearsTheSession()
    {
        var tray = new Tray();
        await tray.Sessions.SaveSessionAsync(new ClientSession("token-1", "device-1", "Ann"));
        await tray.Sessions.SavePendingAccessRequestAsync(new PendingAccessRequest(Guid.NewGuid(), "secret", Expiry));
        // With the tunnel down there is no fallback, so a 401 clears both the session and the
        // pending request.
        tray.Api.On("GET /api/client/status", HttpStatusCode.Unauthorized);
        var viewModel = tray.CreateViewModel();

        await viewModel.InitializeAsync();

        Assert.Empty(tray.PrivateApi.Requests);
        Assert.False(viewModel.IsActivated);
        Assert.Equal("This device needs to be activated again.", viewModel.StatusMessage);
        Assert.Null(await tray.Sessions.LoadSessionAsync());
        Assert.Null(await tray.Sessions.LoadPendingAccessRequestAsync());
    }

    [Fact]
    public async Task UseNewKey_StopsTheTunnelAndClearsTheSession_ReturnRestoresIt()
    {
        var tray = new Tray();
        var agent = new FakeAgentClient { Status = new(true, null, 42, null, "connected", null, "/logs") };
        var viewModel = await tray.CreateActivatedAsync(agent);

        // Reset stops the agent and removes the stored session, yet CanReturnToSavedActivation
        // stays true so the session can be restored.
        await viewModel.ResetActivationAsync();
        // Captured before returning, since the return changes these values.
        var cleared = (viewModel.IsActivated, viewModel.CanReturnToSavedActivation, viewModel.StatusMessage, await tray.Sessions.LoadSessionAsync());
        await viewModel.ReturnToSavedActivationAsync();

        Assert.False(agent.Status.IsRunning);
        Assert.Equal((false, true, "The saved activation was cleared. Enter a new key.", (ClientSession?)null), cleared);
        Assert.True(viewModel.IsActivated);
        Assert.False(viewModel.CanReturnToSavedActivation);
        Assert.Equal("token-1", (await tray.Sessions.LoadSessionAsync())!.DeviceToken);
        // Status is fetched once on initialize and again on return, two calls in all.
        Assert.Equal(2, tray.Api.Count("GET /api/client/status"));
    }

    [Fact]
    public async Task Update_IsDownloadedAndVerified_LaterHidesIt_InstallStartsTheInstallerAndExits()
    {
        // PATH must start with the stubs folder before the installer is launched.
        TestPaths.UseStubs();
        var tray = new Tray();
        var marker = Path.Combine(tray.Root, "installed");
        // The package is one shell line that creates the marker file, so a run of the installer
        // shows up as the marker appearing.
        var installer = $"touch '{marker}'\n";
        // Digest and length come from the same text the route serves, so verification passes.
        var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installer)));
        tray.Api.On("GET /api/client/update/manifest", HttpStatusCode.OK,
            new ClientUpdateManifest("2.0.0", "setup.sh", "http://api.test/api/client/update/package", sha256, installer.Length));
        tray.Api.On("GET /api/client/update/package", HttpStatusCode.OK, installer);
        var updates = new ClientUpdateService(tray.ApiClient, tray.Root);
        var stages = new List<ClientUpdateStage>();
        // Records every stage change; only Downloading then ReadyToInstall are expected.
        updates.StateChanged += (_, _) => stages.Add(updates.CurrentState.Stage);
        var viewModel = tray.CreateViewModel(updates: updates, installer: new InstallerLaunchHelper());

        await viewModel.InitializeAsync();
        // The download finishes after InitializeAsync returns, so the banner is polled.
        await TestPaths.Eventually(() => viewModel.UpdateBannerMessage == "Version 2.0.0 is ready to install.");
        var banner = (viewModel.IsUpdateBannerVisible, viewModel.UpdateBannerMessage);
        await viewModel.DismissUpdateAsync();
        var dismissed = viewModel.IsUpdateBannerVisible;
        // Install launches the installer, asks for exit through Tray's callback and sets the
        // status message.
        await viewModel.InstallUpdateAsync();

        Assert.Equal([ClientUpdateStage.Downloading, ClientUpdateStage.ReadyToInstall], stages);
        Assert.Equal((true, "Version 2.0.0 is ready to install."), banner);
        Assert.False(dismissed);
        Assert.True(tray.ExitRequested);
        Assert.Equal("The installer is starting.", viewModel.StatusMessage);
        // The marker appears once the launched script has run.
        await TestPaths.Eventually(() => File.Exists(marker));
    }

    [Fact]
    public async Task OpenDiagnosticsFolder_OpensTheAgentsLogFolder()
    {
        TestPaths.UseStubs();
        var tray = new Tray();
        var logs = Path.Combine(tray.Root, "agent-logs");
        // The agent reports a log folder that does not exist yet.
        var agent = new FakeAgentClient { Status = new(false, null, null, null, null, null, logs) };
        var viewModel = tray.CreateViewModel(agent, folder: new DiagnosticsFolderService());
        await viewModel.InitializeAsync();

        viewModel.OpenDiagnosticsFolderCommand.Execute(null);

        // Opening the folder creates it and leaves the status message unchanged.
        Assert.True(Directory.Exists(logs));
        Assert.Equal("Enter your activation key.", viewModel.StatusMessage);
    }

    [Fact]
    public async Task Language_EnglishFirst_RussianAfterSelecting_SavedAndRetranslated()
    {
        var tray = new Tray();
        var viewModel = tray.CreateViewModel();
        await viewModel.InitializeAsync();
        var english = (viewModel.AppTitle, viewModel.StatusMessage, viewModel.DisplayName);
        // Completes when AppTitle is raised, because the language switch does not finish within
        // Execute.
        var retranslated = new TaskCompletionSource();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(viewModel.AppTitle))
            {
                retranslated.TrySetResult();
            }
        };

        viewModel.SelectRussianCommand.Execute(null);
        // Fails after five seconds if no new AppTitle arrives.
        await retranslated.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(("VPN Client", "Enter your activation key.", "Not activated"), english);
        Assert.Equal(("VPN-клиент", "Введите ключ активации.", "Не активировано"), (viewModel.AppTitle, viewModel.StatusMessage, viewModel.DisplayName));
        // The selection is saved to the settings file in the client folder.
        Assert.Equal("ru", (await new LocalClientSettingsStore(tray.Root).LoadSettingsAsync(default))!.LanguageCode);
    }
}
